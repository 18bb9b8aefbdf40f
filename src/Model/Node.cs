using System.Collections.Generic;

using System;
using Zalnovel.Meta;
using Zalnovel.Parsing;
using Zalnovel.Diagnostics;

namespace Zalnovel.Model {
  public abstract class Node<TValue, TInterface> : INode<TValue, TInterface>, IEntity where TInterface : INode<TValue, TInterface> {
    /// <summary>
    ///   Коллекция дочерних узлов на основе словаря. Поиск узлов в этой коллекции стоит отметить как работающий быстро
    /// </summary>
    protected readonly Dictionary<string, TInterface> NodesIndex = new Dictionary<string, TInterface>();

    /// <summary>
    ///   Обычный список всех дочерних узлов - нужен чтоб определить последовательность дочерних узлов, ну и для быстрого
    ///   обхода всех дочерних узлов, без лишних преоборазований типов
    /// </summary>
    protected readonly List<TInterface> FNodes = new List<TInterface>();

    public TInterface Parent { get; set; }

    public int NodesCount {
      get { return FNodes.Count; }
    }

    /// <summary>
    ///   Найти узел по индексу (имени)
    /// </summary>
    /// <param name="index"> Индекс (имя) </param>
    /// <returns> INode </returns>
    public TInterface QueryNode(string index) {
      TInterface Result;
      if (!NodesIndex.TryGetValue(index, out Result)) {
        return default(TInterface);
      }
      return Result;
    }

    public bool IsNodeExists(string index) {
      return NodesIndex.ContainsKey(index);
    }

    /// <summary>
    ///   Добавить узел в список
    /// </summary>
    /// <param name="item"> Узел </param>
    public void AddNode(TInterface item) {
      NodesIndex.Add(item.Name, item);
      FNodes.Add(item);
    }

    /// <summary>
    ///   Удалить узел из списка
    /// </summary>
    /// <param name="item"> Узел </param>
    public bool RemoveNode(TInterface item) {
      var Result = FNodes.Remove(item);
      NodesIndex.Remove(item.Name);
      return Result;
    }

    /// <summary>
    ///   Удалить узел по индексу (имени узла)
    /// </summary>
    /// <param name="index"> Индекс (имя) </param>
    public bool RemoveNode(string index) {
      TInterface Removal;
      if (NodesIndex.TryGetValue(index, out Removal)) {
        NodesIndex.Remove(index);
        return FNodes.Remove(Removal);
      }
      else {
        return false;
      }
    }

    public void RemoveNodes(IEnumerable<string> indexes) {
      foreach (var i in indexes) {
        RemoveNode(i);
      }
    }

    public void RemoveNodes(IEnumerable<TInterface> items) {
      foreach (var i in items) {
        RemoveNode(i);
      }
    }

    /// <summary>
    ///   Найти узел по номеру в списке
    /// </summary>
    public TInterface QueryNode(int i) {
      return FNodes[i];
    }

    /// <summary>
    ///   Коллекция дочерних узлов в виде списка.
    /// </summary>
    public IList<TInterface> Nodes {
      get { return FNodes; }
    }

    public int IndexOfNode(TInterface item) {
      return FNodes.IndexOf(item);
    }

    public void SwapNodes(int x, int y) {
      var Temp = FNodes[y];
      FNodes[y] = FNodes[x];
      FNodes[x] = Temp;
    }

    public void MoveNodeTo(int item, int position) {
      var Temp = FNodes[item];
      FNodes.RemoveAt(item);
      if (position > item) {
        position--;
      }
      FNodes.Insert(position, Temp);
    }

    public void DeleteNodeAt(int x) {
      var o = FNodes[x];
      NodesIndex.Remove(o.Name);
      FNodes.RemoveAt(x);
    }

    public void ClearNodes() {
      FNodes.Clear();
      NodesIndex.Clear();
    }

    public abstract string Name { get; set; }
    public abstract TValue Value { get; set; }
  }
}
