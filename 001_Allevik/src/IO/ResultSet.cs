/*
 * Builds query results as a tree: a set holds tables, and each table holds columns and rows. Each
 * constructor registers its object with its owner through an internal Add method. That method
 * checks the object's back-reference, so outside code can only add objects through the
 * constructors. Columns get their indices in the order they are created. A row reads its cells
 * through those indices, by position, by column name or by column object.
 */
using System.Collections.Generic;
using System;

namespace Allevik.IO
{
  public class ResultColumn
  {
    /// <summary>
    /// Creating the column appends it to rt at once. A null rt throws NullReferenceException after
    /// the properties are set.
    /// </summary>
    public ResultColumn(ResultTable rt, string name, Type type)
    {
      this.Name = name;
      this.Table = rt;
      this.Type = type;
      rt.AddColumn(this);
    }

    public string Name { get; private set; }

    public ResultTable Table { get; private set; }

    public Type Type { get; private set; }
  }
  
  public class ResultRow
  {
    /// <summary>
    /// The array is stored as given, not copied, so later changes to it show through the row.
    /// </summary>
    public ResultRow(ResultTable rt, object[] itemArray)
    {
      this.Table = rt;
      this.ItemArray = itemArray;
      rt.AddRow(this);
    }

    public object[] ItemArray { get; private set; }

    public ResultTable Table { get; private set; }

    public object this[int columnIndex] { get { return this.ItemArray[columnIndex]; } }
    /// <summary>
    /// Name lookup ignores case, so "id" finds a column named "ID". An unknown name throws
    /// KeyNotFoundException.
    /// </summary>
    public object this[string columnName] { get { return this.ItemArray[this.Table.ColumnNameIndices[columnName]]; } }
    public object this[ResultColumn column] { get { return this.ItemArray[this.Table.DataColumnIndices[column]]; } }
  }

  public class ResultSet
  {
    private List<ResultTable> _Tables = new List<ResultTable>();

    public IReadOnlyList<ResultTable> Tables { get { return this._Tables; } }

    /// <summary>
    /// The ResultTable constructor sets Set before calling this method, so the check passes for
    /// every table built that way.
    /// </summary>
    internal void AddTable(ResultTable rt)
    {
      if (rt.Set != this)
      {
        throw new InvalidOperationException();
      }
      this._Tables.Add(rt);
    }
  }

  public class ResultTable
  {
    private List<ResultColumn> _Columns = new List<ResultColumn>();
    private List<ResultRow> _Rows = new List<ResultRow>();

    internal Dictionary<string, int> ColumnNameIndices = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<ResultColumn, int> DataColumnIndices = new Dictionary<ResultColumn, int>();

    public ResultTable(ResultSet rs)
    {
      this.Set = rs;
      rs.AddTable(this);
    }

    public ResultSet Set { get; private set; }

    public IReadOnlyList<ResultColumn> Columns { get { return this._Columns; } }

    public IReadOnlyList<ResultRow> Rows { get { return this._Rows; } }

    internal void AddColumn(ResultColumn rc)
    {
      if (rc.Table != this)
      {
        throw new InvalidOperationException();
      }
      this._Columns.Add(rc);
      // The column was just appended, so its index is the new count minus one; the third column
      // gets index 2.
      var index = this._Columns.IndexOf(rc);
      // A second column whose name equals an earlier one, ignoring case, stays reachable by index
      // and by column; name lookup returns the first such column.
      if (!ColumnNameIndices.ContainsKey(rc.Name))
      {
        ColumnNameIndices.Add(rc.Name, index);
      }
      DataColumnIndices.Add(rc, index);
    }

    internal void AddRow(ResultRow rr)
    {
      if (rr.Table != this)
      {
        throw new InvalidOperationException();
      }
      this._Rows.Add(rr);
    }
  }
}
