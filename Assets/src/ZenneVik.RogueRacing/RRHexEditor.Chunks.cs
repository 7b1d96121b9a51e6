using System.Linq;

namespace ZenneVik.RogueRacing
{
    public partial class RRHexEditor
    {
        // Shift-click: adds a piece (with the start block or locked section it belongs to) to the chunk selection, or takes it out.
        public void ToggleChunkPiece(int index)
        {
            // Toggling is ignored while a chunk is being dragged, and for indices outside the
            // piece list.
            if (chunkHeld || index < 0 || index >= draft.pieces.Count) return;
            // The group is the clicked piece plus any start block or locked section it belongs to,
            // so those always enter or leave as one.
            var group = RRTrackChunks.Expand(draft, new[] { index });
            // Only the clicked index decides the direction, but removal takes out the whole group
            // so no partial locked section stays selected.
            if (chunkSelection.Contains(index)) chunkSelection.RemoveWhere(group.Contains);
            else chunkSelection.UnionWith(group);
            Rebuild();
        }
    }
}
