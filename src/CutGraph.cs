/*
 * Holds the graph that MinCut works on as three parallel lists with one entry per edge. AddEdge
 * appends to all three at once, so an edge index reads the same position in each list.
 */
using System;
using System.Collections.Generic;

namespace ValheimMCP
{
    // Undirected edge list with capacities for the safe-spot wall cut.
    internal sealed class CutGraph
    {
        private readonly List<int> _u = new List<int>();
        private readonly List<int> _v = new List<int>();
        private readonly List<double> _capacity = new List<double>();

        public CutGraph(int nodes = 0)
        {
            NodeCount = nodes;
        }

        public int NodeCount { get; private set; }

        public int EdgeCount => _u.Count;

        public int AddNode() => NodeCount++;

        /// <summary>
        /// Returns the new edge's index. Both endpoints must be existing nodes, and the capacity
        /// check also rejects NaN because NaN fails every comparison.
        /// </summary>
        public int AddEdge(int u, int v, double capacity)
        {
            if (u < 0 || u >= NodeCount || v < 0 || v >= NodeCount)
                throw new ArgumentOutOfRangeException("u");
            if (!(capacity >= 0d))
                throw new ArgumentOutOfRangeException("capacity");
            _u.Add(u);
            _v.Add(v);
            _capacity.Add(capacity);
            return _u.Count - 1;
        }

        public int U(int edge) => _u[edge];

        public int V(int edge) => _v[edge];

        public double Capacity(int edge) => _capacity[edge];
    }
}
