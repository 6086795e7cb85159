/*
 * The iOS process entry starts UIKit with AppDelegate as the delegate and the default application
 * class.
 */
using UIKit;

namespace QualaRen;

public class Program
{
	static void Main(string[] args) => UIApplication.Main(args, null, typeof(AppDelegate));
}
