// Stand-in for the terminal program: loads the plug-in and runs the cashier's typed commands.
// FrontHost [data folder] [log file].
using System;
using System.IO;
using FrontHost;

var dataFolder = args.Length > 0 ? args[0] : Path.Combine("run", "data");
var logFile = args.Length > 1 ? args[1] : Path.Combine("run", "front.log");
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logFile)));
using var log = new StreamWriter(logFile, append: true);
using var front = Front.Start(Console.In, Console.Out, dataFolder, log);
if (front.Plugin == null)
    return 1;
front.Run();
return 0;
