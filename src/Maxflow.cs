internal unsafe partial class Module1
{
    /// <summary>
    /// Takes the next slot of size bytes from the chain of blocks whose first block is at *chain,
    /// adding a block of 1024 slots with @new when the first one is full. A block holds the next
    /// block at +0 and the count of slots used at +4; the slots start at +8.
    /// </summary>
    internal static byte* ChainNew(int* chain, int size)
    {
        byte* block = (byte*)(*chain);
        if (block == null || *(int*)(block + 4) == 1024)
        {
            block = (byte*)@new((uint)(8 + size * 1024));
            *(int*)block = *chain;
            *(int*)(block + 4) = 0;
            *chain = (int)block;
        }
        int used = *(int*)(block + 4);
        *(int*)(block + 4) = used + 1;
        return block + 8 + used * size;
    }

    /// <summary>
    /// Deletes a chain of blocks linked through their first word.
    /// </summary>
    internal static void ChainDelete(int first)
    {
        byte* block = (byte*)first;
        while (block != null)
        {
            byte* next = (byte*)(*(int*)block);
            delete(block);
            block = next;
        }
    }

    /// <summary>
    /// Adds a zeroed node, free and with no terminal capacity, from the node blocks at +0.
    /// </summary>
    internal static Graph.node_st* add_node(Graph* graph_st)
    {
        int* node = (int*)ChainNew((int*)graph_st, sizeof(Graph.node_st));
        for (int k = 0; k < 8; k++)
        {
            node[k] = 0;
        }
        return (Graph.node_st*)node;
    }

    /// <summary>
    /// Records an arc pair, from to to with capacity cap and back with rev_cap, in the edge blocks
    /// at +4 (tail, head, cap, rev_cap). The arcs themselves are laid out when max flow starts.
    /// </summary>
    internal static void add_edge(Graph* graph_st, void* from, void* to, float cap, float rev_cap)
    {
        byte* edge = ChainNew((int*)((byte*)graph_st + 4), 16);
        *(int*)edge = (int)from;
        *(int*)(edge + 4) = (int)to;
        *(float*)(edge + 8) = cap;
        *(float*)(edge + 12) = rev_cap;
    }

    /// <summary>
    /// Lays the arcs out in one block at +8. Each node's out-arcs lie together from +0, closed by an
    /// arc whose shift is 0; its in-arcs, 4-byte pointers to the forward arcs, lie together from
    /// +4, closed by 0. The time stamp and distance words count and then fill the arcs, and are
    /// left dirty for max flow to set. An arc from a node to itself carries no flow and is left out.
    /// </summary>
    internal static void prepare_graph(Graph* graph_st)
    {
        int edges = 0;
        int nodes = 0;
        for (byte* block = (byte*)(*(int*)((byte*)graph_st + 4)); block != null; block = (byte*)(*(int*)block))
        {
            for (int k = 0; k < *(int*)(block + 4); k++)
            {
                byte* edge = block + 8 + k * 16;
                if (*(int*)edge != *(int*)(edge + 4))
                {
                    *(int*)((byte*)(*(int*)edge) + 16) += 1;
                    *(int*)((byte*)(*(int*)(edge + 4)) + 20) += 1;
                    edges++;
                }
            }
        }
        for (byte* block = (byte*)(*(int*)graph_st); block != null; block = (byte*)(*(int*)block))
        {
            nodes += *(int*)(block + 4);
        }
        byte* arc = (byte*)@new((uint)((edges + nodes) * 16));
        byte* inArc = arc + (edges + nodes) * 12;
        *(int*)((byte*)graph_st + 8) = (int)arc;
        for (byte* block = (byte*)(*(int*)graph_st); block != null; block = (byte*)(*(int*)block))
        {
            for (int k = 0; k < *(int*)(block + 4); k++)
            {
                byte* node = block + 8 + k * sizeof(Graph.node_st);
                *(int*)node = (int)arc;
                arc += *(int*)(node + 16) * 12;
                *(int*)arc = 0;
                arc += 12;
                *(int*)(node + 16) = *(int*)node;
                *(int*)(node + 4) = (int)inArc;
                inArc += *(int*)(node + 20) * 4;
                *(int*)inArc = 0;
                inArc += 4;
                *(int*)(node + 20) = *(int*)(node + 4);
            }
        }
        for (byte* block = (byte*)(*(int*)((byte*)graph_st + 4)); block != null; block = (byte*)(*(int*)block))
        {
            for (int k = 0; k < *(int*)(block + 4); k++)
            {
                byte* edge = block + 8 + k * 16;
                byte* tail = (byte*)(*(int*)edge);
                byte* head = (byte*)(*(int*)(edge + 4));
                if (tail != head)
                {
                    arc = (byte*)(*(int*)(tail + 16));
                    *(int*)arc = (int)(head - tail);
                    *(float*)(arc + 4) = *(float*)(edge + 8);
                    *(float*)(arc + 8) = *(float*)(edge + 12);
                    *(int*)(tail + 16) += 12;
                    *(int*)(*(int*)(head + 20)) = (int)arc;
                    *(int*)(head + 20) += 4;
                }
            }
        }
    }

    /// <summary>
    /// Appends the node to the next active queue (+36/+44), unless it is queued already.
    /// </summary>
    internal static void set_active(Graph* graph_st, Graph.node_st* node)
    {
        if (*(int*)((byte*)node + 12) == 0)
        {
            int last = *(int*)((byte*)graph_st + 44);
            if (last != 0)
            {
                *(int*)((byte*)last + 12) = (int)node;
            }
            else
            {
                *(int*)((byte*)graph_st + 36) = (int)node;
            }
            *(int*)((byte*)graph_st + 44) = (int)node;
            *(int*)((byte*)node + 12) = (int)node;
        }
    }

    /// <summary>
    /// Marks the node an orphan and pushes it onto the orphan list at +48, as Augment does.
    /// </summary>
    internal static void set_orphan(Graph* graph_st, Graph.node_st* node)
    {
        *(int*)((byte*)node + 8) = 2;
        Graph.nodeptr_st* orphan = BlockNewItem((Block*)(*(int*)((byte*)graph_st + 12)));
        *(int*)orphan = (int)node;
        *(int*)((byte*)orphan + 4) = *(int*)((byte*)graph_st + 48);
        *(int*)((byte*)graph_st + 48) = (int)orphan;
    }

    /// <summary>
    /// The node that the parent arc of a tree node leads to; an odd arc is used backwards.
    /// </summary>
    internal static Graph.node_st* parent_node(Graph.node_st* node)
    {
        int arc = *(int*)((byte*)node + 8);
        if ((arc & 1) != 0)
        {
            return (Graph.node_st*)((byte*)node - *(int*)(arc & -2));
        }
        return (Graph.node_st*)((byte*)node + *(int*)arc);
    }

    /// <summary>
    /// Finds the orphan a new parent in its own tree: a neighbour with residual capacity toward it
    /// (from it in the sink tree) whose path reaches the terminal, the nearest one by the distances
    /// that this time's walks have stamped. With none, the orphan becomes free, its neighbours in
    /// the tree become active and its children orphans.
    /// </summary>
    internal static void process_orphan(Graph* graph_st, Graph.node_st* orphan)
    {
        short sink = *(short*)((byte*)orphan + 24);
        int time = *(int*)((byte*)graph_st + 56);
        int best = 0;
        int bestDistance = int.MaxValue;
        for (int pass = 0; pass < 2; pass++)
        {
            // Pass 0 walks the out-arcs, pass 1 the in-arcs; toward is the capacity a parent needs.
            int toward = (pass == 0) == (sink == 0) ? 8 : 4;
            for (byte* entry = (byte*)(*(int*)((byte*)orphan + pass * 4)); *(int*)entry != 0; entry += pass == 0 ? 12 : 4)
            {
                byte* arc = pass == 0 ? entry : (byte*)(*(int*)entry);
                byte* j = pass == 0 ? (byte*)orphan + *(int*)arc : (byte*)orphan - *(int*)arc;
                if (*(int*)(j + 8) == 0 || *(short*)(j + 24) != sink || *(float*)(arc + toward) <= 0f)
                {
                    continue;
                }
                int distance = 0;
                byte* k = j;
                while (true)
                {
                    if (*(int*)(k + 16) == time)
                    {
                        distance += *(int*)(k + 20);
                        break;
                    }
                    int parent = *(int*)(k + 8);
                    distance++;
                    if (parent == 1)
                    {
                        *(int*)(k + 16) = time;
                        *(int*)(k + 20) = 1;
                        break;
                    }
                    if (parent == 2)
                    {
                        distance = int.MaxValue;
                        break;
                    }
                    k = (byte*)parent_node((Graph.node_st*)k);
                }
                if (distance != int.MaxValue)
                {
                    if (distance < bestDistance)
                    {
                        best = pass == 0 ? (int)arc : (int)arc | 1;
                        bestDistance = distance;
                    }
                    for (k = j; *(int*)(k + 16) != time; k = (byte*)parent_node((Graph.node_st*)k))
                    {
                        *(int*)(k + 16) = time;
                        *(int*)(k + 20) = distance--;
                    }
                }
            }
        }
        if (best != 0)
        {
            *(int*)((byte*)orphan + 8) = best;
            *(int*)((byte*)orphan + 16) = time;
            *(int*)((byte*)orphan + 20) = bestDistance + 1;
            return;
        }
        *(int*)((byte*)orphan + 8) = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            int toward = (pass == 0) == (sink == 0) ? 8 : 4;
            for (byte* entry = (byte*)(*(int*)((byte*)orphan + pass * 4)); *(int*)entry != 0; entry += pass == 0 ? 12 : 4)
            {
                byte* arc = pass == 0 ? entry : (byte*)(*(int*)entry);
                Graph.node_st* j = (Graph.node_st*)(pass == 0 ? (byte*)orphan + *(int*)arc : (byte*)orphan - *(int*)arc);
                int parent = *(int*)((byte*)j + 8);
                if (parent == 0 || *(short*)((byte*)j + 24) != sink)
                {
                    continue;
                }
                if (*(float*)(arc + toward) > 0f)
                {
                    set_active(graph_st, j);
                }
                if (parent != 1 && parent != 2 && parent_node(j) == orphan)
                {
                    set_orphan(graph_st, j);
                }
            }
        }
    }

    /// <summary>
    /// Runs max flow with the two search trees: nodes with terminal capacity are the roots, the
    /// trees grow from the active nodes, each path found is augmented and its orphans adopted or
    /// freed, until no active node is left. Returns the flow at +24. Afterwards WhatSegment tells
    /// each node's side.
    /// </summary>
    internal static double maxflow(Graph* graph_st)
    {
        if (*(int*)((byte*)graph_st + 8) == 0)
        {
            prepare_graph(graph_st);
        }
        Block* pool = (Block*)@new((uint)sizeof(Block));
        BlockInit(pool, sizeof(Graph.nodeptr_st), (delegate*<sbyte*, void>)(void*)(*(int*)((byte*)graph_st + 16)));
        *(int*)((byte*)graph_st + 12) = (int)pool;
        for (int offset = 32; offset <= 56; offset += 4)
        {
            *(int*)((byte*)graph_st + offset) = 0;
        }
        for (byte* block = (byte*)(*(int*)graph_st); block != null; block = (byte*)(*(int*)block))
        {
            for (int k = 0; k < *(int*)(block + 4); k++)
            {
                Graph.node_st* node = (Graph.node_st*)(block + 8 + k * sizeof(Graph.node_st));
                float terminal = *(float*)((byte*)node + 28);
                *(int*)((byte*)node + 12) = 0;
                *(int*)((byte*)node + 16) = 0;
                *(int*)((byte*)node + 20) = 1;
                *(int*)((byte*)node + 8) = terminal != 0f ? 1 : 0;
                *(short*)((byte*)node + 24) = (short)(terminal < 0f ? 1 : 0);
                if (terminal != 0f)
                {
                    set_active(graph_st, node);
                }
            }
        }
        Graph.node_st* i;
        while ((i = next_node(graph_st)) != null)
        {
            short sink = *(short*)((byte*)i + 24);
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 walks the out-arcs, pass 1 the in-arcs; away is the capacity the tree
                // grows along, from i in the source tree and to i in the sink tree.
                int away = (pass == 0) == (sink == 0) ? 4 : 8;
                byte* entry;
                for (entry = (byte*)(*(int*)((byte*)i + pass * 4)); *(int*)entry != 0; entry += pass == 0 ? 12 : 4)
                {
                    byte* arc = pass == 0 ? entry : (byte*)(*(int*)entry);
                    Graph.node_st* j = (Graph.node_st*)(pass == 0 ? (byte*)i + *(int*)arc : (byte*)i - *(int*)arc);
                    if (*(float*)(arc + away) <= 0f)
                    {
                        continue;
                    }
                    if (*(int*)((byte*)j + 8) == 0)
                    {
                        *(short*)((byte*)j + 24) = sink;
                        *(int*)((byte*)j + 8) = pass == 0 ? (int)arc | 1 : (int)arc;
                        *(int*)((byte*)j + 16) = *(int*)((byte*)i + 16);
                        *(int*)((byte*)j + 20) = *(int*)((byte*)i + 20) + 1;
                        set_active(graph_st, j);
                    }
                    else if (*(short*)((byte*)j + 24) != sink)
                    {
                        float* fromI = (float*)(arc + (pass == 0 ? 4 : 8));
                        float* toI = (float*)(arc + (pass == 0 ? 8 : 4));
                        *(int*)((byte*)graph_st + 56) += 1;
                        if (sink == 0)
                        {
                            Augment(graph_st, i, j, fromI, toI);
                        }
                        else
                        {
                            Augment(graph_st, j, i, toI, fromI);
                        }
                        Graph.nodeptr_st* orphan;
                        while ((orphan = (Graph.nodeptr_st*)(*(int*)((byte*)graph_st + 48))) != null)
                        {
                            *(int*)((byte*)graph_st + 48) = *(int*)((byte*)orphan + 4);
                            Graph.node_st* node = (Graph.node_st*)(*(int*)orphan);
                            BlockFreeItem(pool, orphan);
                            process_orphan(graph_st, node);
                        }
                        // i may have more paths to give: it stays active while it is in a tree.
                        if (*(int*)((byte*)i + 8) != 0)
                        {
                            set_active(graph_st, i);
                        }
                        pass = 2;
                        break;
                    }
                }
            }
        }
        ChainDelete(*(int*)((byte*)pool + 4));
        delete(pool);
        *(int*)((byte*)graph_st + 12) = 0;
        return *(double*)((byte*)graph_st + 24);
    }

    /// <summary>
    /// Takes an item from the pool's free list, first adding a block of 128 items with @new when
    /// the list is empty. A block holds the next block at +0 and its items from +4.
    /// </summary>
    internal static Graph.nodeptr_st* BlockNewItem(Block* block)
    {
        if (*(int*)((byte*)block + 8) == 0)
        {
            int size = *(int*)block;
            byte* items = (byte*)@new((uint)(4 + size * 128));
            *(int*)items = *(int*)((byte*)block + 4);
            *(int*)((byte*)block + 4) = (int)items;
            for (int k = 0; k < 128; k++)
            {
                BlockFreeItem(block, (Graph.nodeptr_st*)(items + 4 + k * size));
            }
        }
        Graph.nodeptr_st* item = (Graph.nodeptr_st*)(*(int*)((byte*)block + 8));
        *(int*)((byte*)block + 8) = *(int*)item;
        return item;
    }

    /// <summary>
    /// Frees what the graph holds: the node blocks, the edge blocks and the arcs.
    /// </summary>
    internal static void free_graph_storage(Graph* graph_st)
    {
        ChainDelete(*(int*)graph_st);
        ChainDelete(*(int*)((byte*)graph_st + 4));
        delete((void*)(*(int*)((byte*)graph_st + 8)));
    }
}
