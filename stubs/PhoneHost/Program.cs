// Stands in for the phone: `dotnet run --project stubs/PhoneHost -- --user crew1` starts the app
// and shows its screen as text. Commands: tap TEXT, type FIELD = TEXT, pick ITEM, menu TITLE,
// back, show, wait SECONDS, quit.
using System.Globalization;
using PhoneHost;

string Arg(string name, string fallback) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? fallback;
string user = Arg("--user", "crew1");
string data = Arg("--data", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".qualaren-phone", user));
double lat = double.Parse(Arg("--lat", "60.4100"), CultureInfo.InvariantCulture);
double lon = double.Parse(Arg("--lon", "25.0900"), CultureInfo.InvariantCulture);

var phone = Phone.Start(data, user, lat, lon);
await Task.Delay(1500);
Console.WriteLine(phone.Show());
while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    string command = line.Split(' ', 2)[0];
    string rest = line.Length > command.Length ? line[(command.Length + 1)..].Trim() : "";
    bool ok = true;
    try
    {
        switch (command)
        {
            case "quit": phone.Stop(); return;
            case "show": break;
            case "tap": ok = await phone.Tap(rest); break;
            case "pick": ok = await phone.Pick(rest); break;
            case "menu": ok = await phone.Menu(rest); break;
            case "back": ok = await phone.Back(); break;
            case "type":
                var parts = rest.Split('=', 2);
                ok = parts.Length == 2 && await phone.Type(parts[0].Trim(), parts[1].Trim());
                break;
            case "wait": await Task.Delay(TimeSpan.FromSeconds(double.Parse(rest == "" ? "2" : rest, CultureInfo.InvariantCulture))); break;
            default: ok = false; break;
        }
    }
    catch (Exception ex) when (ex is FormatException or ArgumentException or OverflowException)
    {
        Console.WriteLine($"(can't read the value in {line}: {ex.Message})");
    }
    if (!ok)
        Console.WriteLine($"(nothing to {line})");
    // After every command the screen is shown once after a fixed pause; nothing waits for the
    // app's work, so slower changes appear only at a later show or wait.
    await Task.Delay(1500);
    Console.WriteLine(phone.Show());
}
