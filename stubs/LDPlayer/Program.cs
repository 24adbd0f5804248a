// Plain stand-in for LDPlayer's console tool ldconsole.exe, which ObsaVan.Views.LDPlayerProxyView
// runs. The real tool drives the LDPlayer Android emulators; this one runs none. It keeps its
// instances in "ldconsole.state" beside itself (two instances at first, one "index|title|http_proxy"
// a line) and answers the commands the program uses:
//   list2                                     one line per instance: index,title,0,0,0,-1,-1
//   adb --index <n> --command "<adb args>"    only "shell settings put global http_proxy <host:port>"
//                                             and "shell settings get global http_proxy"
// Exit codes: 0 done, 1 bad command line, 2 no such instance.
using System;
using System.IO;
using System.Linq;

var statePath = Path.Combine(AppContext.BaseDirectory, "ldconsole.state");
var instances = File.Exists(statePath)
    ? File.ReadAllLines(statePath).Where(l => l != "").Select(l => l.Split('|')).ToList()
    : new() { new[] { "0", "LDPlayer", "" }, new[] { "1", "LDPlayer-1", "" } };

if (args.Length == 1 && args[0] == "list2")
{
    foreach (var instance in instances)
        Console.WriteLine($"{instance[0]},{instance[1]},0,0,0,-1,-1");
    return 0;
}

if (args.Length == 5 && args[0] == "adb" && args[1] == "--index" && args[3] == "--command")
{
    var target = instances.FirstOrDefault(i => i[0] == args[2]);
    if (target == null)
        return Fail(2, $"no instance {args[2]}");
    var words = args[4].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 6 && string.Join(' ', words.Take(5)) == "shell settings put global http_proxy")
    {
        target[2] = words[5];
        File.WriteAllLines(statePath, instances.Select(i => string.Join('|', i)));
        return 0;
    }
    if (args[4] == "shell settings get global http_proxy")
    {
        Console.WriteLine(target[2] == "" ? "null" : target[2]);
        return 0;
    }
    return Fail(1, $"unsupported adb command: {args[4]}");
}

return Fail(1, "usage: ldconsole list2 | ldconsole adb --index <n> --command \"<adb args>\"");

static int Fail(int code, string message)
{
    Console.Error.WriteLine(message);
    return code;
}
