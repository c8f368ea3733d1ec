using Xunit;

public unsafe class MaxflowTests
{
    /// <summary>
    /// Builds a graph of the given terminal capacities (source, sink) and arcs (from, to, cap,
    /// rev_cap), runs max flow and returns the flow and each node's side: 'S' source, 'T' sink.
    /// </summary>
    static string Cut(float[][] terminals, float[][] arcs, out double flow)
    {
        Graph* graph = Module1.GraphInit((Graph*)Module1.@new((uint)sizeof(Graph)), null);
        Graph.node_st** nodes = stackalloc Graph.node_st*[terminals.Length];
        for (int k = 0; k < terminals.Length; k++)
        {
            nodes[k] = Module1.add_node(graph);
            Module1.add_cut_constant(graph, nodes[k], terminals[k][0], terminals[k][1]);
        }
        foreach (float[] arc in arcs)
        {
            Module1.add_edge(graph, nodes[(int)arc[0]], nodes[(int)arc[1]], arc[2], arc[3]);
        }
        flow = Module1.maxflow(graph);
        string sides = "";
        for (int k = 0; k < terminals.Length; k++)
        {
            sides += Module1.WhatSegment(graph, nodes[k]) == Graph.termtype.SOURCE ? 'S' : 'T';
        }
        Module1.free_graph(graph, 1);
        return sides;
    }

    [Fact]
    public void KnownFlowsAndSides()
    {
        // A chain source - 0 - 1 - 2 - sink, cut at its narrowest arc.
        Assert.Equal("SST", Cut(new[] { new float[] { 9, 0 }, new float[] { 0, 0 }, new float[] { 0, 9 } },
            new[] { new float[] { 0, 1, 4, 0 }, new float[] { 1, 2, 2, 0 } }, out double flow));
        Assert.Equal(2, flow);

        // Flow goes backwards through the arcs' reverse capacities; the cut is node 0's sink link.
        Assert.Equal("SSS", Cut(new[] { new float[] { 0, 5 }, new float[] { 0, 0 }, new float[] { 7, 0 } },
            new[] { new float[] { 0, 1, 0, 6 }, new float[] { 1, 2, 0, 8 } }, out flow));
        Assert.Equal(5, flow);

        // Terminal capacities set twice: 5 and 3 give 3 to the flow, then 1 and 4 on top of the
        // stored +2 give 3 more, leaving the node tied to the sink.
        Graph* graph = Module1.GraphInit((Graph*)Module1.@new((uint)sizeof(Graph)), null);
        Graph.node_st* node = Module1.add_node(graph);
        Module1.add_cut_constant(graph, node, 5, 3);
        Module1.add_edge_constant(graph, node, 1, 4);
        Assert.Equal(6, Module1.maxflow(graph));
        Assert.Equal(Graph.termtype.SINK, Module1.WhatSegment(graph, node));
        Module1.free_graph(graph, 1);
    }

    [Fact]
    public void OrphanFindsANewParent()
    {
        // The first path a-b-d saturates the tree arc a-b; b is adopted through c and the second
        // path a-c-b-d fills b-d.
        Assert.Equal("SSST", Cut(new[] { new float[] { 10, 0 }, new float[] { 0, 0 }, new float[] { 0, 0 }, new float[] { 0, 10 } },
            new[] { new float[] { 0, 1, 1, 0 }, new float[] { 0, 2, 5, 0 }, new float[] { 1, 3, 5, 0 }, new float[] { 2, 1, 5, 0 } },
            out double flow));
        Assert.Equal(5, flow);
    }

    [Fact]
    public void OrphanWithoutParentIsFreedWithItsChildren()
    {
        // The path a-b-c-d saturates a-b; b has no other parent and is freed, and so is its child e.
        Assert.Equal("STTTT", Cut(new[] { new float[] { 10, 0 }, new float[] { 0, 0 }, new float[] { 0, 0 }, new float[] { 0, 10 }, new float[] { 0, 0 } },
            new[] { new float[] { 0, 1, 1, 0 }, new float[] { 1, 4, 5, 0 }, new float[] { 1, 2, 5, 0 }, new float[] { 2, 3, 5, 0 } },
            out double flow));
        Assert.Equal(1, flow);
    }
}
