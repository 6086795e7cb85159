/*
 * Wraps received notification text as a value message for the toolkit messenger.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace QualaRen.Models;

public class PushNotificationReceived : ValueChangedMessage<string>
{
	public PushNotificationReceived(string message) : base(message)
	{

	}
}
