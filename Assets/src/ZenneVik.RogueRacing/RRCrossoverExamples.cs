/*
 * Builds self-crossing hex test tracks and cycles through them on each Next call. Pieces are laid
 * along a route with RRHexEditor.Piece, each given the side it is entered from and a turn. The
 * crossing cells are then marked as overpasses.
 */
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public static class RRCrossoverExamples
    {
        /// <summary>
        /// Six hex neighbour offsets; side i and side (i+3)%6 are opposite.
        /// </summary>
        static readonly Vector2Int[] dirs =
        {
            new Vector2Int(1, 0), new Vector2Int(0, 1), new Vector2Int(-1, 1),
            new Vector2Int(-1, 0), new Vector2Int(0, -1), new Vector2Int(1, -1)
        };
        static int index;
        public static HexDraft Next()
        {
            // The index advances before choosing, so calls give bridge figure eight, tunnel figure
            // eight, double crossing, then the connected example.
            index = (index + 1) % 4;
            return index switch { 0 => RRHexEditor.ConnectedExample(), 3 => DoubleCrossing(), _ => FigureEight(index == 2) };
        }

        public static HexDraft DoubleCrossing()
        {
            var draft = new HexDraft { name = "Two-crossing test", version = 2, laps = 2 };
            var path = new[]
            {
                new Vector2Int(-2,0), new Vector2Int(9,0), new Vector2Int(5,4), new Vector2Int(5,-4),
                new Vector2Int(9,-4), new Vector2Int(9,0), new Vector2Int(10,0), new Vector2Int(10,5),
                new Vector2Int(-4,5), new Vector2Int(-4,0), new Vector2Int(-2,0)
            };
            var entry = 3;
            for (var i = 0; i < path.Length - 1; i++)
            {
                var cell = path[i];
                var delta = path[i + 1] - cell;
                var steps = Mathf.Max(Mathf.Abs(delta.x), Mathf.Abs(delta.y));
                // Each leg must run along one hex direction. (9,0)−(−2,0) = (11,0) gives 11 steps
                // of (1,0), side 0.
                var direction = new Vector2Int(delta.x / steps, delta.y / steps);
                var outIndex = System.Array.IndexOf(dirs, direction);
                if (outIndex < 0) throw new System.Exception("Example leg is not hex aligned");
                for (var step = 0; step < steps; step++)
                {
                    // bend 3 exits opposite the entry, a straight piece. Bends 2 and 4 give turns
                    // 1 and −1, 1 gives 2, and anything else gives −2.
                    var bend = (outIndex - entry + 6) % 6;
                    var turn = bend switch { 3 => 0, 4 => -1, 2 => 1, 1 => 2, _ => -2 };
                    draft.pieces.Add(RRHexEditor.Piece(cell.x - 4, cell.y, turn, entry));
                    cell += direction;
                    // The next cell is entered from the side opposite the direction of travel.
                    entry = (outIndex + 3) % 6;
                }
            }
            // The route passes route cells (5,0) and (9,0) twice, which become q 1 and 5 after the
            // −4 shift; the pass entering from side 3 is raised.
            foreach (var piece in draft.pieces) if ((piece.q == 1 || piece.q == 5) && piece.r == 0 && piece.entry == 3) piece.overpass = true;
            return draft;
        }

        public static HexDraft FigureEight(bool under = false)
        {
            var draft = new HexDraft { name = under ? "Crossing test · tunnel" : "Crossing test · bridge", version = 2, laps = 2 };
            var q = 0; var r = -5; var entry = 3;
            // 'l' and 'r' are turns of −2 and 2, and any other character goes straight; each
            // piece's exit picks the next cell.
            const string loop = "SSSSSlSSSSSSSSSrSSSrSSSSSSSSSl";
            foreach (var move in loop)
            {
                var turn = move == 'l' ? -2 : move == 'r' ? 2 : 0;
                var piece = RRHexEditor.Piece(q, r, turn, entry);
                draft.pieces.Add(piece);
                q += dirs[piece.exit].x; r += dirs[piece.exit].y; entry = (piece.exit + 3) % 6;
            }
            var crossing = draft.pieces.FindAll(p => p.q == -1 && p.r == 1);
            // Cell (−1,1) is visited twice. The bridge raises the first pass; the tunnel raises
            // the second and marks both as a hill crossing.
            if (crossing.Count == 2) { crossing[under ? 1 : 0].overpass = true; foreach (var p in crossing) p.hillCrossing = under; }
            return draft;
        }
    }
}
