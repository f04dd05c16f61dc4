// Stand-in for the application server framework, which can't be had here: the objects that it
// loads from the database, their fields, and the entity registry.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using GEst.Common;
using GEst.Common.Fields;
using GEst.Expression;
using GEst.Parsing;
using GEst.Server;
using GEst.Server.Processing;

namespace GEst.Common
{
  /// <summary>
  /// An entity by its name (PHARM.RECIPE): its table is the name in lower case, its key column the
  /// short name without underscores plus ID (RecipeID).
  /// </summary>
  public class EntityDescription
  {
    public EntityDescription(string name)
    {
      Name = name;
      ShortName = name.Substring(name.IndexOf('.') + 1);
    }

    public string Name { get; }

    public string ShortName { get; }

    internal string Table => Name.ToLowerInvariant();

    internal string KeyName => ShortName.Replace("_", "") + "ID";
  }

  /// <summary>
  /// An object of an entity: a row of its table, with the attributes, references and collections
  /// that Fetch loaded.
  /// </summary>
  public class BaseObject
  {
    private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

    public BaseObject(string entity)
    {
      Description = new EntityDescription(entity);
    }

    public EntityDescription Description { get; }

    public PathsCollection FetchAttributes { get; set; }

    internal object this[string name]
    {
      get { return values.TryGetValue(name, out object value) ? value : null; }
      set { values[name] = value is DBNull ? null : value; }
    }

    /// <summary>
    /// The object of the entity with the key: of the class MODULE.Entities.SHORT_NAME where one is
    /// loaded, else a plain BaseObject.
    /// </summary>
    public static BaseObject Create(string entity, object key)
    {
      int dot = entity.IndexOf('.');
      string typeName = entity.Substring(0, dot) + ".Entities." + entity.Substring(dot + 1);
      Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
      BaseObject result = type == null ? new BaseObject(entity) : (BaseObject)Activator.CreateInstance(type);
      result[result.Description.KeyName] = key;
      return result;
    }

    /// <summary>
    /// Loads the paths of FetchAttributes, on the running process's transaction where there is one.
    /// A key that no row has leaves the object as it is.
    /// </summary>
    public void Fetch()
    {
      IDbTransaction transaction = (IDbTransaction)ServerProcessor.GetTransaction(out _);
      using (IDbConnection own = transaction == null ? Parser.Current.GetConnection() : null)
      {
        Load(transaction?.Connection ?? own, FetchAttributes.Paths.Select(p => p.Steps).ToList());
      }
    }

    internal void Load(IDbConnection connection, List<Step[]> paths)
    {
      List<IGrouping<string, Step[]>> groups = paths.Where(p => p.Length > 0).GroupBy(p => p[0].Name, StringComparer.OrdinalIgnoreCase).ToList();
      List<Step> columns = groups.Select(g => g.First()[0]).Where(s => s.Column == null).ToList();
      if (columns.Count > 0)
      {
        string sql = String.Format("select {0} from {1} where {2} = @key", String.Join(", ", columns.Select(s => Quote(s.Name))), Description.Table, Quote(Description.KeyName));
        foreach (object[] row in Query(connection, sql, this[Description.KeyName]))
        {
          for (int i = 0; i < columns.Count; i++)
          {
            this[columns[i].Name] = row[i];
          }
        }
      }
      foreach (IGrouping<string, Step[]> group in groups)
      {
        Step step = group.First()[0];
        List<Step[]> rest = group.Select(p => p.Skip(1).ToArray()).ToList();
        if (step.Column != null)
        {
          this[step.Name] = LoadAll(connection, step.Entity, step.Column, this[Description.KeyName], rest);
        }
        else if (step.Entity != null && this[step.Name] != null)
        {
          BaseObject target = Create(step.Entity, this[step.Name]);
          target.Load(connection, rest);
          this[step.Name] = target;
        }
      }
    }

    /// <summary>Every object of the entity, or those whose column holds the value, with the paths loaded.</summary>
    internal static List<BaseObject> LoadAll(IDbConnection connection, string entity, string column, object value, List<Step[]> paths)
    {
      EntityDescription description = new EntityDescription(entity);
      string sql = String.Format("select {0} from {1}", Quote(description.KeyName), description.Table);
      if (column != null)
      {
        sql += String.Format(" where {0} = @key", Quote(column));
      }
      List<BaseObject> result = Query(connection, sql, value).Select(row => Create(entity, row[0])).ToList();
      result.ForEach(bo => bo.Load(connection, paths));
      return result;
    }

    internal BaseObject Follow(Path path)
    {
      BaseObject owner = this;
      for (int i = 0; owner != null && i < path.Steps.Length - 1; i++)
      {
        owner = owner[path.Steps[i].Name] as BaseObject;
      }
      return owner;
    }

    internal object GetValue(Path path)
    {
      return Follow(path)?[path.Steps[^1].Name];
    }

    protected ObjectField<T> Field<T>(Step step)
    {
      return new ObjectField<T>(this, step);
    }

    protected T Reference<T>(Step step) where T : BaseObject
    {
      return (T)this[step.Name];
    }

    protected List<T> Collection<T>(Step step) where T : BaseObject
    {
      if (!(this[step.Name] is List<T> list))
      {
        list = ((IEnumerable<BaseObject>)this[step.Name] ?? Enumerable.Empty<BaseObject>()).Cast<T>().ToList();
        this[step.Name] = list;
      }
      return list;
    }

    private static string Quote(string name)
    {
      return "\"" + name.ToLowerInvariant() + "\"";
    }

    private static List<object[]> Query(IDbConnection connection, string sql, object key)
    {
      List<object[]> rows = new List<object[]>();
      using (IDbCommand command = Parser.Current.GetCommand())
      {
        command.Connection = connection;
        command.CommandText = sql;
        command.Parameters.Add(Parser.Current.CreateParameter("@key", key));
        using (IDataReader reader = command.ExecuteReader())
        {
          while (reader.Read())
          {
            object[] row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
          }
        }
      }
      return rows;
    }
  }

  public record ProcessKey(string Name, string Entity = null);

  /// <summary>
  /// A handler that the server notifies after a process that its keys name.
  /// </summary>
  public class BaseHandler
  {
    public virtual List<ProcessKey> GetNotifyKeys()
    {
      return new List<ProcessKey>();
    }

    public virtual void Notify(Process process)
    {
      Console.WriteLine("{0}: уведомление о {1} {2}", GetType().Name, process.Name, (process.Object as BaseObject)?.Description.Name);
    }
  }
}

namespace GEst.Common.Fields
{
  public interface IObjectField
  {
    object Value { get; }
  }

  /// <summary>An attribute of an object, read as T.</summary>
  public class ObjectField<T> : IObjectField
  {
    private readonly BaseObject owner;
    private readonly string name;

    public ObjectField(BaseObject owner, Step step)
    {
      this.owner = owner;
      name = step.Name;
    }

    public bool IsNull => owner[name] == null;

    public T Value => owner[name] is T value ? value : (T)Convert.ChangeType(owner[name], typeof(T));

    object IObjectField.Value => owner[name];
  }
}

namespace VCLib.Entities
{
  /// <summary>The entity registry: EntName is the short name of an entity (RECIPE).</summary>
  public class ENTITIES : BaseObject
  {
    public static readonly Step siaEntName = new Step("EntName");

    public ENTITIES() : base("VCLib.ENTITIES") { }

    public ObjectField<string> EntName => Field<string>(siaEntName);
  }
}
