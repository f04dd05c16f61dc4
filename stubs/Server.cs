// Stand-in for the application server framework, which can't be had here: the server that loads
// the holders, runs processes through them in a transaction where one is asked for and notifies
// the handlers, and the database access that the components use.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;

using GEst.Common;
using GEst.Common.Holders;
using GEst.Common.UI;
using GEst.Expression;
using GEst.Parsing;
using GEst.Server.Processing;

using Npgsql;

using VCLib.Common;

namespace GEst.Common.UI
{
  public enum MessageBoxIcon
  {
    None,
    Error,
    Critical
  }
}

namespace GEst.Common.Holders
{
  public abstract class BaseHolder
  {
    protected string Description;

    public virtual List<ProcessKey> GetProcessKeys()
    {
      return new List<ProcessKey>();
    }

    public virtual void Prepare(Process process, ProcessOutput processOutput) { }

    public virtual void Execute(Process process, ProcessOutput processOutput) { }

    internal abstract void Load();
  }

  /// <summary>
  /// A holder of every object of storedEntity, loaded with the paths of GetRequiredAttributes and
  /// keyed by GetHashKey.
  /// </summary>
  public abstract class BaseObjectHolder<TKey, T> : BaseHolder where T : BaseObject
  {
    private const string InnerHashtable = "InnerHashtable";

    protected string storedEntity;

    /// <summary>Kept for the host's reloads; the stand-in loads once, when the server starts.</summary>
    protected int refreshMode;

    protected virtual PathsCollection GetRequiredAttributes()
    {
      return new PathsCollection();
    }

    protected abstract TKey GetHashKey(T bo);

    internal override void Load()
    {
      Dictionary<string, object> data = new Dictionary<string, object>();
      OnLoad(data);
      OnStart(data);
    }

    protected virtual void OnLoad(Dictionary<string, object> data)
    {
      using (IDbConnection connection = Parser.Current.GetConnection())
      {
        List<Step[]> paths = GetRequiredAttributes().Paths.Select(p => p.Steps).ToList();
        data[InnerHashtable] = BaseObject.LoadAll(connection, storedEntity, null, null, paths).Cast<T>().ToDictionary(GetHashKey);
      }
    }

    protected virtual void OnStart(Dictionary<string, object> data) { }

    protected virtual void OnUnload() { }

    protected IDictionary<TKey, T> GetInnerHashtable(Dictionary<string, object> data)
    {
      return (IDictionary<TKey, T>)data[InnerHashtable];
    }
  }
}

namespace GEst.Server.Processing
{
  public class Process
  {
    private readonly Dictionary<string, object> parameters;

    public Process(string name, object obj, Dictionary<string, object> parameters = null)
    {
      Name = name;
      Object = obj;
      this.parameters = parameters ?? new Dictionary<string, object>();
    }

    public string Name { get; }

    public object Object { get; }

    public bool NeedTransaction { get; set; }

    public object GetParameterValue(string name)
    {
      return parameters.TryGetValue(name, out object value) ? value : null;
    }
  }

  /// <summary>The values that a process gives, by name; its own result goes under its name.</summary>
  public class ProcessOutput : Dictionary<string, object>
  {
    public object this[Process process]
    {
      set { this[process.Name] = value; }
    }
  }
}

namespace GEst.Server
{
  public class ServerProcessor
  {
    [ThreadStatic]
    private static IDbTransaction transaction;

    private readonly List<BaseHolder> holders = new List<BaseHolder>();
    private readonly List<BaseHandler> handlers = new List<BaseHandler>();

    public void Register(BaseHolder holder)
    {
      holders.Add(holder);
    }

    public void Register(BaseHandler handler)
    {
      handlers.Add(handler);
    }

    public void Start()
    {
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
      holders.ForEach(h => h.Load());
    }

    /// <summary>
    /// Runs Prepare then Execute on each holder that lists the process, then notifies each handler
    /// that lists it. Execute of a process that needs a transaction runs in one, which is committed
    /// after it and rolled back, when disposed uncommitted, on an error.
    /// </summary>
    public ProcessOutput Run(Process process)
    {
      string entity = (process.Object as BaseObject)?.Description.Name;
      bool Matches(ProcessKey key) => key.Name == process.Name && (key.Entity == null || key.Entity == entity);
      ProcessOutput output = new ProcessOutput();
      foreach (BaseHolder holder in holders.Where(h => h.GetProcessKeys().Any(Matches)))
      {
        holder.Prepare(process, output);
        if (!process.NeedTransaction)
        {
          holder.Execute(process, output);
          continue;
        }
        using (IDbConnection connection = Parser.Current.GetConnection())
        using (IDbTransaction current = connection.BeginTransaction())
        {
          transaction = current;
          try
          {
            holder.Execute(process, output);
            current.Commit();
          }
          finally
          {
            transaction = null;
          }
        }
      }
      foreach (BaseHandler handler in handlers.Where(h => h.GetNotifyKeys().Any(Matches)))
      {
        handler.Notify(process);
      }
      return output;
    }

    /// <summary>The transaction of the running process; the stand-in never cancels a process.</summary>
    public static object GetTransaction(out CancellationToken cancellationToken)
    {
      cancellationToken = CancellationToken.None;
      return transaction;
    }
  }
}

namespace GEst.Parsing
{
  /// <summary>The database provider: PostgreSQL through Npgsql.</summary>
  public class Parser
  {
    public static Parser Current { get; } = new Parser();

    public IDbCommand GetCommand()
    {
      return new NpgsqlCommand();
    }

    public IDataParameter CreateParameter(string name, object value)
    {
      return new NpgsqlParameter(name, value ?? DBNull.Value);
    }

    internal IDbConnection GetConnection()
    {
      NpgsqlConnection connection = new NpgsqlConnection(Configuration.ConnectionString);
      connection.Open();
      return connection;
    }
  }
}

namespace GEst.LogFile
{
  public enum SqlCommandType
  {
    Read
  }

  public static class SqlLogFile
  {
    /// <summary>Logs the command to the standard error and runs it; a Read gives its reader.</summary>
    public static object ExecuteAndLog(IDbCommand command, SqlCommandType type, CancellationToken cancellationToken)
    {
      Console.Error.WriteLine("{0:s} {1}: {2}", DateTime.Now, type, command.CommandText);
      using (cancellationToken.Register(command.Cancel))
      {
        return command.ExecuteReader();
      }
    }
  }
}

namespace VCLib.Common
{
  public static class Configuration
  {
    public const int LongCommandTimeout = 600;

    /// <summary>The setting PHARM_CONNECTION, by default the database that .ci/run creates on this machine.</summary>
    public static string ConnectionString => Environment.GetEnvironmentVariable("PHARM_CONNECTION") ?? "Host=localhost;Username=postgres;Password=postgres;Database=pharm";
  }
}

namespace VCLib.Exceptions
{
  /// <summary>An error whose message is for the user; the stand-in has no window for its caption and icon.</summary>
  public class ClientInformationException : Exception
  {
    public ClientInformationException(string message, Exception innerException = null, string caption = null, MessageBoxIcon icon = MessageBoxIcon.None)
      : base(message, innerException) { }
  }
}

namespace VCLib.Server
{
  public record ComponentKey(string Module, string Name);
}
