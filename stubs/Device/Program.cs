// Stand-in for the phone: reads one command a line from standard input and prints, for each,
// what the app showed (alerts, shares, errors) and then the screen.
//   dotnet run --project stubs/Device -- --api http://127.0.0.1:5080/ --data ./device-data
using VELVELIA.Device;

string api = "http://127.0.0.1:5080/", data = Path.Combine(Path.GetTempPath(), "velvelia-device");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--api") api = args[i + 1];
    else if (args[i] == "--data") data = args[i + 1];
    else { Console.Error.WriteLine($"unknown option {args[i]} (use --api <url> --data <folder>)"); return 2; }
}

using var device = PhoneDevice.Start(api, data);
Console.Write(device.Do("show"));
while (!device.HasQuit && Console.ReadLine() is { } line)
{
    if (line.Trim() == "quit") break;
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    Console.Write(device.Do(line));
}
return 0;
