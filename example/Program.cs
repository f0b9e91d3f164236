/*
 * Builds one peg or shaft model from the command line after starting the engine, then prints the
 * built mesh's type, vertex and triangle counts, sub-part count, bounding box and translation.
 * Main picks the builder from the first argument. Each builder fills in the model's inputs and
 * calls Initialize only after they are all set.
 */
using System;
using System.Globalization;
using System.Linq;
using Drawables;
using EngineCore;
using Microsoft.Xna.Framework;

// Does the host's part: starts the engine, builds one model from the command line and prints
// what it built.
//   shaft: guide|ramp|wireramp|rubberband x,y,z x,y,z ...   (one control point each)
//   peg:   peg radius height [shape definition types, e.g. Nut Spacer NutThin]
internal static class Program
{
    private static int Main(string[] args)
    {
        // A shaft needs at least two points and a peg needs both radius and height, so anything
        // shorter exits with code 2.
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: guide|ramp|wireramp|rubberband x,y,z x,y,z ...  |  peg radius height [Nut Spacer ...]");
            return 2;
        }
        TalonGame.Start();
        CustomModel model = args[0].Equals("peg", StringComparison.OrdinalIgnoreCase) ? BuildPeg(args) : BuildShaft(args);

        var parts = model.ModelData.Model.Meshes[0].MeshParts;
        Console.WriteLine($"{model.GetType().Name} {(model is Shaft shaft ? shaft.Shape.ToString() : model.Name)}");
        Console.WriteLine($"vertices: {parts[0].VertexBuffer.VertexCount}");
        // Three indices make a triangle, so an index count of 276 prints 92 triangles; only the
        // first sub-part's buffers are counted.
        Console.WriteLine($"triangles: {parts[0].IndexBuffer.IndexCount / 3}");
        Console.WriteLine($"sub-parts: {parts.Count}");
        Console.WriteLine($"bounding box: {model.ModelData.MeshBoundingBox.Min} - {model.ModelData.MeshBoundingBox.Max}");
        Console.WriteLine($"translation: {model.Translation}");
        return 0;
    }

    private static Shaft BuildShaft(string[] args)
    {
        var shaft = new Shaft(Enum.Parse<Shaft.ShapeType>(args[0], true));
        for (int i = 1; i < args.Length; i++)
        {
            // The invariant culture makes "1.5,0,2" parse the same under any locale; fewer than
            // three numbers throws at xyz[2].
            var xyz = args[i].Split(',').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // Key positions run 0, 1, 2 and so on in argument order, one per point, with the same
            // positions in all three curves.
            shaft.CurveX.Keys.Add(new CurveKey(i - 1, xyz[0]));
            shaft.CurveY.Keys.Add(new CurveKey(i - 1, xyz[1]));
            shaft.CurveZ.Keys.Add(new CurveKey(i - 1, xyz[2]));
        }
        shaft.Initialize();
        return shaft;
    }

    private static Peg BuildPeg(string[] args)
    {
        var peg = new Peg();
        foreach (var type in args.Skip(3))
            peg.ShapeDefinitions.Add(new ShapeDefinition { Shape = Enum.Parse<ShapeDefinition.ShapeType>(type, true) });
        peg.Radius = float.Parse(args[1], CultureInfo.InvariantCulture);
        peg.Height = float.Parse(args[2], CultureInfo.InvariantCulture);
        peg.Initialize();
        return peg;
    }
}
