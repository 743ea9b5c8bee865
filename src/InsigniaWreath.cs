using System;
using System.Collections.Generic;

namespace RankAndFile
{
    // The commander's wreath, drawn as polygons on the Insignia.Size square: two sprays of
    // leaves rising from a tie at the foot and opening round the star at the top.
    public static class InsigniaWreath
    {
        /// <summary>
        /// Leaves per spray, the radius of the arc they sit on, and the arc itself in degrees
        /// (0 points right, 90 down, as on the screen). The star sits inside the radius.
        /// </summary>
        private const int Leaves = 6;
        private const double Radius = 13.5;
        private const double From = 100, To = 215;

        public static readonly IEnumerable<(double X, double Y)[]> Shapes = Build();

        private static List<(double X, double Y)[]> Build()
        {
            double cx = Insignia.Size / 2, cy = Insignia.Size / 2;
            var list = new List<(double X, double Y)[]>();
            // The left spray (side 1) runs from the foot round to the upper left; the right one
            // (side −1) mirrors it across the centre line.
            foreach (int side in new[] { 1, -1 })
            {
                for (int i = 0; i < Leaves; i++)
                {
                    double a = (From + (To - From) * i / (Leaves - 1)) * Math.PI / 180;
                    // Each leaf is a lozenge laid along the arc, 5 long and 2.4 wide.
                    list.Add(Leaf(cx + side * Radius * Math.Cos(a), cy + Radius * Math.Sin(a),
                                  -side * Math.Sin(a), Math.Cos(a), 2.5, 1.2));
                }
            }
            // The tie: a small bar across the foot where the sprays meet.
            list.Add(new[] { (cx - 3, cy + Radius - 0.5), (cx + 3, cy + Radius - 0.5), (cx + 3, cy + Radius + 1.5), (cx - 3, cy + Radius + 1.5) });
            return list;
        }

        // A lozenge centred on (x, y), its long axis along (tx, ty).
        private static (double X, double Y)[] Leaf(double x, double y, double tx, double ty, double half, double width)
        {
            double len = Math.Sqrt(tx * tx + ty * ty);
            tx /= len; ty /= len;
            double nx = -ty, ny = tx;
            return new[]
            {
                (x - tx * half, y - ty * half),
                (x + nx * width, y + ny * width),
                (x + tx * half, y + ty * half),
                (x - nx * width, y - ny * width)
            };
        }
    }
}
