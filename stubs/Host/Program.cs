// The start: boots the phone host, runs the app and prints each page shown and each dialog.
// dotnet run --project stubs/Host -- [ENDPOINT] [DATAFOLDER]
using System;
using System.IO;
using System.Threading;
using Fennorix;
using Fennorix.Host;

if (args.Length > 0)
{
    Constants.Endpoint = args[0];
    Constants.IPLocationAddress = Constants.ServiceAddress + "/iplocation";
}
var folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "fennorix-phone");

var host = PhoneHost.Boot(folder);
host.User.AutoAnswer = true;
host.PageShown += page => Console.WriteLine($"Page: {page?.GetType().Name} {page?.Title}");
host.User.DialogShown += dialog => Console.WriteLine(dialog);
host.Main.Error += e => Console.Error.WriteLine(e);

host.StartApp();
Console.WriteLine($"Running against {Constants.ServiceAddress}, data in {folder}. Ctrl+C stops.");
Thread.Sleep(Timeout.Infinite);
