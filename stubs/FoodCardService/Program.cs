// Stand-in for the FoodCard card service: runs it from settings.json and cards.json in the given
// folder (by default the program's own) until the process is stopped.
using System;
using System.Threading;
using FoodCardService;

var folder = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
using var service = CardService.FromFolder(folder, Console.Out);
service.Start();
Thread.Sleep(Timeout.Infinite);
