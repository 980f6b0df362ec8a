/*
 * Finds the strongly connected components of a DepGraph with Tarjan's algorithm, where edges run
 * from a vertex to each entry in its Dependencies. Any component of more than one vertex is a
 * dependency cycle. DetectCycle resets its own stack and counter but not the vertices. Their Index
 * and Lowlink stay set, so a second call on the same graph finds no unvisited vertex and returns
 * an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Risk.Platform.Logic
{
    public class TarjanCycleDetect
    {
        private List<List<Vertex>> _stronglyConnectedComponents;
        private Stack<Vertex> _s;
        private int _index;

        internal List<List<Vertex>> DetectCycle(DepGraph g)
        {
            _stronglyConnectedComponents = new List<List<Vertex>>();
            _index = 0;
            _s = new Stack<Vertex>();

            // Where is evaluated lazily, so vertices already reached by an earlier Strongconnect
            // call are skipped.
            foreach (var v in g.Vertices.Where(v => v.Index < 0))
                Strongconnect(v);

            return _stronglyConnectedComponents;
        }

        private void Strongconnect(Vertex v)
        {
            v.Index = _index;
            v.Lowlink = _index;
            _index = _index + 1;
            _s.Push(v);

            foreach (Vertex w in v.Dependencies)
            {
                if (w.Index < 0)
                {
                    Strongconnect(w);
                    v.Lowlink = Math.Min(v.Lowlink, w.Lowlink);
                }
                else if (_s.Contains(w))
                {
                    // Contains scans the whole stack, so this check is linear in its size.
                    v.Lowlink = Math.Min(v.Lowlink, w.Index);
                }
            }

            // v is the root of a component, and everything above it on the stack belongs to that
            // component. A component is added only after every component it depends on.
            if (v.Lowlink == v.Index)
            {
                List<Vertex> scc = new List<Vertex>();
                Vertex w;
                do
                {
                    w = _s.Pop();
                    scc.Add(w);
                }
                while (v != w);

                _stronglyConnectedComponents.Add(scc);
            }
        }
    }

    class DepGraph
    {
        public List<Vertex> Vertices = new List<Vertex>();
        private readonly Dictionary<string, Vertex> _lookup = new Dictionary<string, Vertex>();

        public void AddVertex(Vertex newVert)
        {
            Vertices.Add(newVert);
            // The key joins the name with the bool's text, True or False, in the same form
            // FindVert builds. A second vertex with the same name and IsLoc makes Add throw.
            _lookup.Add(newVert.Name + "|" + newVert.IsLoc, newVert);
        }

        public Vertex FindVert(string name, bool isLoc)
        {
            var key = name + "|" + isLoc.ToString();
            if (!_lookup.ContainsKey(key)) return null;
            return _lookup[key];
        }
    }

    class Vertex
    {
        /// <summary>
        /// -1 marks a vertex the detector has not visited yet.
        /// </summary>
        public int Index = -1;
        public int Lowlink = -1;
        public bool IsLoc;
        public List<Vertex> Dependencies = new List<Vertex>();
        public string Name;
    }
}
