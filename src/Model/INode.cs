/*
 * Generic tree node whose parent and children are of type TInterface. Children are looked up by
 * string index or by position, and can be reordered, moved, deleted or cleared. Name here is
 * get-only and hides IEntity's settable Name.
 */
using System.Collections.Generic;

namespace Zalnovel.Model
{
    public interface INode<TValue, TInterface> : IEntity
    {
        TInterface Parent { get; }
        string Name { get; }
        TValue Value { get; }
        int NodesCount { get; }

        TInterface QueryNode(string index);

        bool IsNodeExists(string index);

        void AddNode(TInterface item);
        TInterface QueryNode(int i);

        IList<TInterface> Nodes { get; }

        int IndexOfNode(TInterface item);

        void SwapNodes(int x, int y);
        void MoveNodeTo(int item, int position);
        void DeleteNodeAt(int x);
        void ClearNodes();
    }
}
