/*
 * Reads a path-node graph from a GFF root. Connection structs become a flat array of destination
 * point indices, and each point struct keeps its position plus a slice of that array. Connections
 * are read first so each point's slice can be checked against the array's length. Entries whose
 * struct type does not match stay zeroed. Invalid destinations or slices throw
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Numerics;
using Pelbenia.Core.Formats.Gff;

namespace Pelbenia.Core.Formats.Walkmesh;

public readonly record struct PathPoint(Vector2 Position, int FirstConnection, int ConnectionCount);

/// <summary>
/// Toolset path-node graph (.pth). The connections are stored as absolute
/// point indices.
/// </summary>
public sealed class PthFile
{
    public const uint PointStructId = 2;
    public const uint ConnectionStructId = 3;

    public required PathPoint[] Points { get; init; }
    public required int[] Connections { get; init; }

    public ReadOnlySpan<int> Neighbours(int point)
    {
        // An out-of-range point index throws from the array access. The returned span views
        // Connections directly instead of copying it.
        PathPoint p = Points[point];
        return Connections.AsSpan(p.FirstConnection, p.ConnectionCount);
    }

    public static PthFile Read(GffFile gff)
    {
        GffStruct root = gff.Root;
        GffList points = root.GetList("Path_Points");
        GffList connections = root.GetList("Path_Conections");

        var conn = new int[connections.Count];
        for (int i = 0; i < conn.Length; i++)
        {
            GffStruct c = connections[i];
            if (c.StructType == ConnectionStructId)
            {
                long destination = c.GetInteger("Destination", 0);
                // Every stored destination must name an existing point, so Neighbours never yields
                // a dangling index.
                if (destination < 0 || destination >= points.Count)
                {
                    throw new InvalidDataException(
                        $"Path connection {i} leads to point {destination} of {points.Count}.");
                }
                conn[i] = (int)destination;
            }
        }

        var pts = new PathPoint[points.Count];
        for (int i = 0; i < pts.Length; i++)
        {
            GffStruct p = points[i];
            if (p.StructType == PointStructId)
            {
                long first = p.GetInteger("First_Conection", 0);
                long count = p.GetInteger("Conections", 0);
                // With 6 connections stored, first 4 and count 3 give 7 > 6 and throw, while count
                // 2 ends exactly at 6 and passes.
                if (first < 0 || count < 0 || first + count > conn.Length)
                {
                    throw new InvalidDataException(
                        $"Path point {i}'s connections {first}+{count} run past the {conn.Length} stored.");
                }
                pts[i] = new PathPoint(
                    new Vector2(p.GetFloat("X", 0f), p.GetFloat("Y", 0f)),
                    (int)first,
                    (int)count);
            }
        }
        return new PthFile { Points = pts, Connections = conn };
    }
}
