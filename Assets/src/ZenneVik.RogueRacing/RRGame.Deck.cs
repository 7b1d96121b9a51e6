using System.Linq;
using UnityEngine;

namespace ZenneVik.RogueRacing
{
    public partial class RRGame
    {
        // The deck screen: loose cards lie on the table, the deck stands on its spot. Drag cards onto the deck to add them;
        // pick the deck up to see its cards by category and drag unwanted ones back onto the table.
        void DeckUI()
        {
            // When the stint preview is off, the older rack screen draws instead and none of the
            // table code below runs.
            if (!RRStintPreview.Enabled) { LegacyDeckUI(); return; }
            DeckWorkbench();
            BeginTableDeck();
            Text(new Rect(300, 55, 1320, 55), "BUILD YOUR DECK", 36, default, true);
            for (int i = 0; i < tableCategories.Length; i++)
                if (Choice(new Rect(225 + i * 245, 130, 237, 54), tableCategories[i], tableFilter == tableCategories[i])) { tableFilter = tableCategories[i]; insidePage = 0; }
            var e = Event.current; Vector2 mouse = e.mousePosition;
            if (!deckPickedUp)
            {
                // OrderBy on a bool puts false before true, so the moving card is drawn last.
                // ToList takes a copy before the loop body changes movingLoose on a click.
                foreach (var c in looseCards.Where(OnCurrentTablePage).OrderBy(c => c == movingLoose).ToList()) // the moving card on top
                {
                    // The offset from the press keeps the grab point under the cursor instead of
                    // snapping the card's corner to it.
                    var p = c == movingLoose && tableDragging ? mouse - tableDragOffset : c.at; var r = new Rect(p.x, p.y, TableCardSize.x, TableCardSize.y);
                    CardFace(r, c.name, inspectedDeckCard == c.name, true);
                    if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(mouse))
                    { movingLoose = c; movingFromDeck = ""; inspectedDeckCard = c.name; notice = ""; tableDragStart = mouse; tableDragOffset = mouse - c.at; tableDragging = true; e.Use(); }
                }
                Panel(tableDeckSpot, .9f);
                Text(new Rect(tableDeckSpot.x, tableDeckSpot.y + 150, tableDeckSpot.width, 60), "YOUR DECK\n" + editDeck.Count + " cards", 26, default, true);
                if (Button(new Rect(tableDeckSpot.x + 40, tableDeckSpot.yMax - 75, tableDeckSpot.width - 80, 55), "PICK UP DECK", true)) { deckPickedUp = true; insidePage = 0; }
            }
            else
            {
                Panel(openDeckMat, .95f);
                var inside = editDeck.Distinct().Where(TableVisible).OrderBy(n => System.Array.IndexOf(tableCategories, Catalog.Card(n).Category)).ThenBy(n => n).ToList();
                var page = inside.Skip(insidePage * TablePageSize).Take(TablePageSize).ToList();
                for (int i = 0; i < page.Count; i++)
                {
                    // Eight cards per row, 134 px apart, in rows 186 px tall. For example, index 9
                    // lands at column 1, row 1, which is offset (154, 206) from the mat corner.
                    var at = new Vector2(openDeckMat.x + 20 + i % 8 * 134, openDeckMat.y + 20 + i / 8 * 186);
                    var p = movingFromDeck == page[i] && tableDragging ? mouse - tableDragOffset : at; var r = new Rect(p.x, p.y, 120, 170);
                    CardFace(r, page[i], inspectedDeckCard == page[i], true);
                    Text(new Rect(at.x, at.y + 169, 120, 17), "×" + editDeck.Count(n => n == page[i]), 14, Color.cyan, true);
                    if (e.type == EventType.MouseDown && e.button == 0 && r.Contains(mouse))
                    { movingFromDeck = page[i]; movingLoose = null; inspectedDeckCard = page[i]; notice = ""; tableDragStart = mouse; tableDragOffset = mouse - at; tableDragging = true; e.Use(); }
                }
                if (Button(new Rect(tableDeckSpot.x + 40, tableDeckSpot.yMax - 75, tableDeckSpot.width - 80, 55), "PUT DECK DOWN", true)) deckPickedUp = false;
            }
            if (tableDragging && e.type == EventType.MouseUp)
            {
                if (movingLoose != null)
                {
                    // Dropping on the deck spot only adds the card. Elsewhere the card moves only
                    // if the pointer travelled more than 4 px (16 is 4 squared), so a plain click
                    // inspects it without nudging it.
                    if (tableDeckSpot.Contains(mouse)) { if (!TableAdd(movingLoose.name)) notice = "That card cannot go into this deck."; }
                    else if ((mouse - tableDragStart).sqrMagnitude > 16f) movingLoose.at = ClampTable(mouse - tableDragOffset);
                }
                else if (movingFromDeck != "" && !openDeckMat.Contains(mouse) && tableSurface.Contains(mouse)) TableRemove(movingFromDeck, mouse - tableDragOffset);
                // The drag state is cleared on every release, including drops that changed
                // nothing.
                movingLoose = null; movingFromDeck = ""; tableDragging = false; e.Use();
            }
            TableTools();
            Text(new Rect(235, 905, 1450, 29), $"{editDeck.Count}/40 cards · minimum 5", 20);
            Text(new Rect(235, 942, 1450, 31), notice != "" ? notice : inspectedDeckCard == "" ? "Drag cards from the table onto your deck, or pick up the deck and drag cards back." : inspectedDeckCard + " · " + Catalog.Card(inspectedDeckCard).description, 18);
            if (IconButton(new Rect(225, 982, 74, 74), 0, "Back", true)) { editingCareer = false; tableDraft = null; Go(deckBack); }
            // The 5–40 range here must match the limits shown in the count text above.
            if (Button(new Rect(1450, 988, 405, 65), "SAVE DECK →", editDeck.Count >= 5 && editDeck.Count <= 40))
            { if (SaveTableDeck()) { editingCareer = false; tableDraft = null; Go(deckBack); } else notice = "You do not own those card copies."; }
        }

        static readonly Vector2 TableCardSize = new Vector2(150, 180);

        Vector2 ClampTable(Vector2 at)
        {
            // The upper bound subtracts the card size so the whole card stays on the surface, not
            // just its corner.
            return new Vector2(Mathf.Clamp(at.x, tableSurface.x, tableSurface.xMax - TableCardSize.x), Mathf.Clamp(at.y, tableSurface.y, tableSurface.yMax - TableCardSize.y));
        }

        // The older rack screen: a card pressed in the rack or the deck (DeckCardEvent) is dragged to the other area.
        void DeckDragUI()
        {
            if (dragDeckCard == "") return;
            var e = Event.current;
            // A drag starts only after 8 px of movement (64 is 8 squared), so pressing a card
            // without moving it does not drag it.
            if (e.type == EventType.MouseDrag && (virtualMouse - dragDeckStart).sqrMagnitude > 64f) deckDragging = true;
            if (deckDragging) CardFace(new Rect(virtualMouse.x - 60, virtualMouse.y - 97, 120, 195), dragDeckCard, true, true);
            // The ghost card is drawn for every event; drop handling runs only on mouse-up.
            if (e.type != EventType.MouseUp) return;
            if (deckDragging && dragDeckOrigin == "rack" && deckArea.Contains(virtualMouse)) AddDeckCard(dragDeckCard);
            if (deckDragging && dragDeckOrigin == "deck" && rackArea.Contains(virtualMouse)) editDeck.Remove(dragDeckCard);
            // Cleared on any release, so a drop outside the other area cancels the move.
            dragDeckCard = ""; deckDragging = false;
        }
    }
}
