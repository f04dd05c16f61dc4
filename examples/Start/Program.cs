/*
 * Runs one process named on the command line through a server holding the barcode template holder
 * and the save handler, and prints each named value the process gives. The first three arguments
 * become the process name, the entity and its key. The rest become name=value parameters, and
 * ParseValue types every value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using GEst.Common;
using GEst.Server;
using GEst.Server.Processing;

using PHARM.Entities;
using PHARM.Server;


namespace PHARM.Start
{
  /// <summary>
  /// The host's part: creates the stand-in server, registers the module's holder and handler,
  /// starts them and runs the process named on the command line.
  /// </summary>
  public static class Program
  {
    public static ServerProcessor CreateServer()
    {
      ServerProcessor server = new ServerProcessor();
      // Register before Start, because Start loads only the holders registered by then.
      server.Register(new BarcodeTemplateHolder());
      server.Register(new SaveNotifyHandler());
      server.Start();
      return server;
    }

    public static int Main(string[] args)
    {
      if (args.Length < 3)
      {
        Console.WriteLine("Запуск: Start <процесс> <сущность> <ключ> [параметр=значение ...]");
        return 2;
      }
      // Each extra argument is split at its first '=', so a=b=c gives a parameter a with the value
      // b=c.
      Dictionary<string, object> parameters = args.Skip(3).Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => ParseValue(p[1]));
      try
      {
        ProcessOutput output = CreateServer().Run(new Process(args[0], BaseObject.Create(args[1], ParseValue(args[2])), parameters));
        foreach (KeyValuePair<string, object> item in output)
        {
          Console.WriteLine("{0}: {1}", item.Key, item.Value is BARCODE_TEMPLATE bt
            ? String.Format("шаблон {0}, версия {1}", bt.BarcodeTemplateID.Value, bt.Version.Value)
            : item.Value ?? "не найдено");
        }
        return 0;
      }
      catch (Exception ex)
      {
        // Errors meant for the user carry their detail in inner exceptions, so every message down
        // the chain is printed.
        for (Exception e = ex; e != null; e = e.InnerException)
        {
          Console.WriteLine(e.Message);
        }
        return 1;
      }
    }

    private static object ParseValue(string text)
    {
      // Tried in the order int, Guid, invariant date, so a key such as 5 reaches the query as an
      // int.
      if (int.TryParse(text, out int number))
      {
        return number;
      }
      if (Guid.TryParse(text, out Guid guid))
      {
        return guid;
      }
      return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : text;
    }
  }
}
