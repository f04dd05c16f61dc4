// Stand-in for the application server framework, which can't be had here: the paths that name
// what an object loads, and the lexems that read a value from an object.
using System.Collections.Generic;
using System.Linq;

using GEst.Common;
using GEst.Common.Fields;

namespace GEst.Expression
{
  /// <summary>
  /// One step of a path: an attribute (a column), a reference (Entity set: a column holding the
  /// other row's key) or a collection (Entity and Column set: the child rows whose Column holds
  /// the parent's key).
  /// </summary>
  public class Step
  {
    public Step(string name, string entity = null, string column = null)
    {
      Name = name;
      Entity = entity;
      Column = column;
    }

    public string Name { get; }

    public string Entity { get; }

    public string Column { get; }
  }

  public class Path
  {
    public Path(params Step[] steps)
    {
      Steps = steps;
    }

    public Step[] Steps { get; }

    public static implicit operator Path(Step step)
    {
      return new Path(step);
    }
  }

  /// <summary>
  /// The paths to load. GetCollection gives a view whose paths are added below a prefix.
  /// </summary>
  public class PathsCollection
  {
    private readonly PathsCollection parent;
    private readonly Path prefix;

    public PathsCollection() { }

    private PathsCollection(PathsCollection parent, Path prefix)
    {
      this.parent = parent;
      this.prefix = prefix;
    }

    internal List<Path> Paths { get; } = new List<Path>();

    public void Add(Path path)
    {
      if (parent == null)
      {
        Paths.Add(path);
      }
      else
      {
        parent.Add(new Path(prefix.Steps.Concat(path.Steps).ToArray()));
      }
    }

    public void Add(PathsCollection paths)
    {
      paths.Paths.ForEach(Add);
    }

    public PathsCollection GetCollection(Path path)
    {
      return new PathsCollection(this, path);
    }
  }

  /// <summary>
  /// An order of objects by the values of its paths, the first path first.
  /// </summary>
  public class PathsList : IComparer<BaseObject>
  {
    private readonly Path[] paths;

    public PathsList(params Path[] paths)
    {
      this.paths = paths;
    }

    public int Compare(BaseObject x, BaseObject y)
    {
      return paths.Select(p => Comparer<object>.Default.Compare(x.GetValue(p), y.GetValue(p))).FirstOrDefault(c => c != 0);
    }
  }

  /// <summary>
  /// A lexem: here a path of attribute names of the object, written with dots.
  /// </summary>
  public class Lexem
  {
    public Lexem(string text)
    {
      Path = new Path(text.Split('.').Select(name => new Step(name)).ToArray());
    }

    public Path Path { get; }

    /// <summary>Returns the field that the path ends in, or null where a step before it is empty.</summary>
    public object Evaluate(BaseObject obj)
    {
      BaseObject owner = obj.Follow(Path);
      return owner == null ? null : new ObjectField<object>(owner, Path.Steps[^1]);
    }
  }

  public static class LexemProcessor
  {
    /// <summary>The path that an object must fetch for the lexem; the stand-in needs no context.</summary>
    public static Path GetRequiredAttributes(Lexem lexem, object context)
    {
      return lexem.Path;
    }
  }
}
