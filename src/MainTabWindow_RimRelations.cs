/*
 * Draws a main-tab window that shows how spawned colonists feel about each other, using bond
 * profiles from the relations component alongside vanilla opinions. Each GUI pass,
 * DoWindowContents rebuilds the colonist list sorted by short label and resolves the selected
 * pawn, taking a one-shot request from the static RequestedPawnId. It has the component index
 * colonist bonds and computes social groups, then branches on a settings flag. The default branch
 * is a two-pawn view: a portrait column plus pair details with emotion bars and grouped history.
 * The classic branch draws a header, a pawn list, a social-group list and per-bond cards.
 * Selection ids, scroll offsets and scrollbar drag state live in fields so they survive between
 * GUI passes. Icon textures are static, painted pixel by pixel on first use and shared by every
 * instance. Text.Font, Text.Anchor and GUI.color are global, so the drawing helpers reset them
 * after changing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RimRelations
{
    /// <summary>
    /// Instance fields hold the selection and scroll state between frames. The static textures
    /// start null and are built lazily inside the draw helpers, so every window instance shares
    /// them once they exist.
    /// </summary>
    [StaticConstructorOnStartup]
    public class MainTabWindow_RimRelations : MainTabWindow
    {
        /// <summary>
        /// One row of the pair view's emotion bars. Label is also a lookup key: EmotionIcon,
        /// MetricTooltip and MetricLabel match the same English strings that DrawEmotionBars passes
        /// in, so a renamed label loses its icon, tooltip and translation. Min and Max give the
        /// range that DrawCenteredBarFill scales against.
        /// </summary>
        private struct EmotionMetric
        {
            public readonly string Label;
            public readonly float Value;
            public readonly float Min;
            public readonly float Max;
            public readonly Color Color;

            public EmotionMetric(string label, float value, float min, float max, Color color)
            {
                Label = label;
                Value = value;
                Min = min;
                Max = max;
                Color = color;
            }
        }

        /// <summary>
        /// A bucket of history memories that share the same display label and the same sign, filled
        /// by GroupHistoryRows. Source is the first memory that opened the bucket, Weight is the
        /// running sum of all member weights and Count is the number of members.
        /// </summary>
        private class HistoryRow
        {
            public readonly SocialMemoryEntry Source;
            public readonly string Label;
            public readonly bool Positive;
            public float Weight;
            public int Count;

            /// <summary>
            /// Count starts at 1 because the source memory is the bucket's first member. A null
            /// source gives Positive false and Weight 0.
            /// </summary>
            public HistoryRow(SocialMemoryEntry source, string label)
            {
                Source = source;
                Label = label;
                // A weight of exactly zero counts as positive here, which matches the
                // memory.Weight >= 0f test GroupHistoryRows uses when it looks for an existing
                // bucket.
                Positive = source != null && source.Weight >= 0f;
                Weight = source == null ? 0f : source.Weight;
                Count = 1;
            }
        }

        /// <summary>
        /// Each texture stays null until a draw helper first needs it. It is then built at 32x32 by
        /// NewIconTexture and reused for the rest of the session.
        /// </summary>
        private static Texture2D likeIcon;
        private static Texture2D trustIcon;
        private static Texture2D respectIcon;
        private static Texture2D angerIcon;
        private static Texture2D protectionIcon;
        private static Texture2D infoIcon;
        private static Texture2D firstPawnBadgeIcon;
        private static Texture2D secondPawnBadgeIcon;
        /// <summary>
        /// pawnScroll is shared by the three pawn-list painters (DrawPairPawnList,
        /// DrawConnectionPawnList and DrawPawnList), so each starts at the offset the last one
        /// left.
        /// </summary>
        private Vector2 pawnScroll;
        private Vector2 otherPawnScroll;
        private Vector2 groupScroll;
        private Vector2 detailScroll;
        private Vector2 columnScroll;
        /// <summary>
        /// -1 means no choice has been made yet. ResolveSelectedPawn and ResolveSecondPawn then
        /// fall back to the first suitable pawn in the sorted list and store that pawn's
        /// thingIDNumber here.
        /// </summary>
        private int selectedPawnId = -1;
        private int selectedOtherPawnId = -1;
        /// <summary>
        /// Drag state for DrawSlimScrollbar. It persists across GUI events so that a drag begun on
        /// MouseDown keeps moving the list on each later MouseDrag until a MouseUp arrives.
        /// </summary>
        private bool draggingPawnScrollbar;
        private float pawnScrollbarDragOffset;
        /// <summary>
        /// One-shot hand-off of a pawn to select. ResolveSelectedPawn copies any non-negative value
        /// into selectedPawnId and immediately resets this field to -1, so the request is applied
        /// only once.
        /// </summary>
        public static int RequestedPawnId = -1;

        /// <summary>
        /// Fixed tab size of 920 by 620. The layout offsets below assume roughly this much room.
        /// </summary>
        public override Vector2 RequestedTabSize => new Vector2(920f, 620f);

        /// <summary>
        /// Runs on every GUI event. The colonist list, the selection and the social groups are
        /// recomputed each time, so nothing here caches pawns between frames.
        /// </summary>
        public override void DoWindowContents(Rect inRect)
        {
            Rect canvas = inRect.ContractedBy(6f);
            // Sorting by short label keeps the order stable from frame to frame. The alternating
            // bands and the scroll offsets depend on each pawn staying at the same index.
            List<Pawn> pawns = RimRelationsUtility.AllSpawnedColonists().OrderBy(pawn => pawn.LabelShortCap).ToList();
            List<List<Pawn>> socialGroups = new List<List<Pawn>>();

            // The empty case must return before ResolveSelectedPawn, because that method falls
            // back to pawns[0] and would throw on an empty list.
            if (pawns.Count == 0)
            {
                Text.Font = GameFont.Medium;
                Widgets.Label(canvas, "RR_RimRelations".Translate());
                Text.Font = GameFont.Small;
                Widgets.Label(new Rect(canvas.x, canvas.y + 42f, canvas.width, 32f), "RR_NoSpawnedColonistsFound".Translate());
                return;
            }

            // Resolved before any drawing, so a pending RequestedPawnId is consumed this frame and
            // both layouts see the same selected pawn.
            Pawn selected = ResolveSelectedPawn(pawns);
            RimRelationsComponent component = RimRelationsUtility.Component;

            // With no component, socialGroups stays an empty list rather than null. The group
            // painters and GroupLabelFor then show every pawn as solo.
            if (component != null)
            {
                // Indexing runs before SocialGroups and before any helper asks the component for
                // profiles or climate reports.
                component.EnsureColonistBondsIndexed();
                socialGroups = RimRelationsUtility.SocialGroups();
            }

            // The settings flag picks the layout. When it is off, the two-pawn view is drawn and
            // the classic panels below are skipped.
            if (!RimRelationsSettingsUtility.Settings.UseClassicRelationsTab)
            {
                DrawModernLayout(canvas, pawns, selected, socialGroups);
                return;
            }

            // Classic layout: a 44 px header, then a 250 px left column below a 10 px gap. The
            // pawn list takes at most 330 px or 62% of the column, and the groups fill the rest.
            // For example, a 506 px column gives a list of 313.7 px (0.62 × 506) and groups of
            // 182.3 px.
            Rect header = new Rect(canvas.x, canvas.y, canvas.width, 44f);
            DrawHeader(header, pawns);

            Rect left = new Rect(canvas.x, canvas.y + 54f, 250f, canvas.height - 54f);
            Rect pawnListRect = new Rect(left.x, left.y, left.width, Mathf.Min(330f, left.height * 0.62f));
            Rect groupsRect = new Rect(left.x, pawnListRect.yMax + 10f, left.width, left.yMax - pawnListRect.yMax - 10f);
            Rect right = new Rect(left.xMax + 12f, left.y, canvas.width - left.width - 12f, left.height);

            DrawPawnList(pawnListRect, pawns, selected);
            DrawSocialGroups(groupsRect, selected, socialGroups);
            DrawDetails(right, selected, socialGroups);
        }

        /// <summary>
        /// The selected pawn becomes pawn one of the pair view. The social-group argument is not
        /// passed on.
        /// </summary>
        private void DrawModernLayout(Rect canvas, List<Pawn> pawns, Pawn selected, List<List<Pawn>> socialGroups)
        {
            DrawSimplePairLayout(canvas, pawns, selected);
        }

        /// <summary>
        /// Paints a dark backdrop and a title. Below the title, a 112 px portrait column sits on
        /// the left and the pair details take the remaining width after a 14 px gap. Both start 44
        /// px under the title.
        /// </summary>
        private void DrawSimplePairLayout(Rect canvas, List<Pawn> pawns, Pawn first)
        {
            Widgets.DrawBoxSolid(canvas, new Color(0.06f, 0.07f, 0.08f, 0.92f));
            Rect inner = canvas.ContractedBy(10f);
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 32f), "RR_OpenRelations".Translate());
            Text.Font = GameFont.Small;
            Rect personColumn = new Rect(inner.x, inner.y + 44f, 112f, inner.height - 44f);
            Rect detailRect = new Rect(personColumn.xMax + 14f, inner.y + 44f, inner.width - personColumn.width - 14f, inner.height - 44f);

            DrawPairPawnList(personColumn, pawns, first);
            DrawPairDetails(detailRect, pawns, first);
        }

        /// <summary>
        /// Portrait column for choosing the pair. A left click sets pawn one and a right click sets
        /// pawn two. It uses Unity's raw BeginScrollView with GUIStyle.none for both bars, so no
        /// built-in scrollbar is shown, and DrawSlimScrollbar paints a thin replacement after the
        /// view is closed.
        /// </summary>
        private void DrawPairPawnList(Rect rect, List<Pawn> pawns, Pawn first)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.06f, 0.07f, 0.08f, 0.15f));
            Widgets.Label(new Rect(rect.x + 8f, rect.y + 8f, rect.width - 16f, 22f), "RR_Pawns".Translate());
            DrawInfoIcon(new Rect(rect.x + 58f, rect.y + 10f, 16f, 16f), "RR_PawnSelectHelp".Translate());
            Rect outerRect = new Rect(rect.x + 6f, rect.y + 34f, rect.width - 12f, rect.height - 40f);
            // Each card is 80 px tall and placed every 86 px, so the content height is the count
            // times 86. The 8 px taken off the width leaves space for the slim scrollbar.
            Rect viewRect = new Rect(0f, 0f, outerRect.width - 8f, pawns.Count * 86f);

            pawnScroll = GUI.BeginScrollView(outerRect, pawnScroll, viewRect, false, false, GUIStyle.none, GUIStyle.none);

            float y = 0f;
            int index = 0;
            foreach (Pawn pawn in pawns)
            {
                Rect card = new Rect(0f, y, viewRect.width, 80f);
                bool firstSelected = pawn == first;
                // A pawn is marked as pawn two only if it is not also pawn one, so no card is
                // highlighted as both.
                bool secondSelected = pawn.thingIDNumber == selectedOtherPawnId && pawn != first;

                if (firstSelected)
                {
                    Widgets.DrawBoxSolid(card, new Color(0.42f, 0.36f, 0.22f, 0.82f));
                }
                else if (secondSelected)
                {
                    Widgets.DrawBoxSolid(card, new Color(0.2f, 0.3f, 0.42f, 0.82f));
                }
                else
                {
                    DrawFlatBand(card, index);
                    Widgets.DrawHighlightIfMouseover(card);
                }

                // The mouse event is read directly instead of through Widgets.ButtonInvisible, so
                // the handler can tell the left button (0) from the right button (1).
                Event current = Event.current;
                if (card.Contains(current.mousePosition) && current.type == EventType.MouseDown)
                {
                    if (current.button == 0)
                    {
                        selectedPawnId = pawn.thingIDNumber;
                        // If the new pawn one was pawn two, pawn two is cleared. ResolveSecondPawn
                        // then picks a different pawn for the pair.
                        if (selectedOtherPawnId == selectedPawnId)
                        {
                            selectedOtherPawnId = -1;
                        }
                        // Using the event stops later widgets in this pass from reacting to the
                        // same click.
                        current.Use();
                    }
                    else if (current.button == 1 && pawn != first)
                    {
                        selectedOtherPawnId = pawn.thingIDNumber;
                        current.Use();
                    }
                }

                // The 42 px portrait is centred horizontally: x = card.x + (card.width − 42) / 2.
                // On a 96 px card that is an offset of 27 px.
                float portrait = 42f;
                DrawPawnPortrait(new Rect(card.x + ((card.width - portrait) * 0.5f), card.y + 5f, portrait, portrait), pawn, false);

                if (firstSelected)
                {
                    DrawSelectionBadge(new Rect(card.x + 7f, card.y + 7f, 18f, 18f), "1", true);
                }
                else if (secondSelected)
                {
                    DrawSelectionBadge(new Rect(card.x + 7f, card.y + 7f, 18f, 18f), "2", false);
                }

                // Text size and anchor are global IMGUI state. They are switched for the two
                // caption lines and put back to Small and UpperLeft before the next card.
                Text.Font = GameFont.Tiny;
                Text.Anchor = TextAnchor.UpperCenter;
                Widgets.Label(new Rect(card.x + 2f, card.y + 47f, card.width - 4f, 16f), pawn.LabelShortCap.ToString());
                GUI.color = new Color(0.72f, 0.74f, 0.76f, 0.92f);
                Widgets.Label(new Rect(card.x + 2f, card.y + 62f, card.width - 4f, 14f), PawnStatusLabel(pawn));
                GUI.color = Color.white;
                Text.Anchor = TextAnchor.UpperLeft;
                Text.Font = GameFont.Small;
                y += 86f;
                index++;
            }

            GUI.EndScrollView();
            // Runs after EndScrollView so the thumb is drawn in window coordinates over the right
            // edge of the list, not inside the scrolled content.
            DrawSlimScrollbar(outerRect, viewRect, ref pawnScroll, ref draggingPawnScrollbar, ref pawnScrollbarDragOffset);
        }

        /// <summary>
        /// Paints a numbered disc for pawn one or pawn two. On first use for each kind, it builds a
        /// 32 px texture with an outer disc of radius 15 and a darker disc of radius 12 over it,
        /// which leaves a 3 px rim. The texture is cached in the matching static field, and the
        /// label is drawn centred, nudged 1 px right and 1 px up.
        /// </summary>
        private void DrawSelectionBadge(Rect rect, string label, bool first)
        {
            Texture2D badge = first ? firstPawnBadgeIcon : secondPawnBadgeIcon;

            if (badge == null)
            {
                badge = NewIconTexture();
                DrawCirclePixels(badge, 16, 16, 15, first ? new Color(0.78f, 0.66f, 0.3f, 0.98f) : new Color(0.32f, 0.52f, 0.76f, 0.98f));
                DrawCirclePixels(badge, 16, 16, 12, first ? new Color(0.5f, 0.42f, 0.2f, 0.98f) : new Color(0.2f, 0.34f, 0.52f, 0.98f));
                // Apply uploads the SetPixel edits to the GPU texture. Without it the painted
                // discs would not appear when the texture is drawn.
                badge.Apply();

                if (first)
                {
                    firstPawnBadgeIcon = badge;
                }
                else
                {
                    secondPawnBadgeIcon = badge;
                }
            }

            GUI.DrawTexture(rect, badge, ScaleMode.ScaleToFit);
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = Color.white;
            Widgets.Label(new Rect(rect.x + 1f, rect.y - 1f, rect.width, rect.height), label);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Builds the info icon once: a disc of radius 14 with one of radius 13 on top in a lighter
        /// tone, a small disc of radius 2 centred at (16, 10) and a 4×10 block at (14, 14). It then
        /// draws the icon with its tooltip on every call.
        /// </summary>
        private void DrawInfoIcon(Rect rect, string tooltip)
        {
            if (infoIcon == null)
            {
                infoIcon = NewIconTexture();
                DrawCirclePixels(infoIcon, 16, 16, 14, new Color(0.18f, 0.2f, 0.22f, 0.92f));
                DrawCirclePixels(infoIcon, 16, 16, 13, new Color(0.24f, 0.27f, 0.3f, 0.95f));
                DrawCirclePixels(infoIcon, 16, 10, 2, new Color(0.86f, 0.88f, 0.9f, 1f));
                DrawRectPixels(infoIcon, 14, 14, 4, 10, new Color(0.86f, 0.88f, 0.9f, 1f));
                infoIcon.Apply();
            }

            GUI.DrawTexture(rect, infoIcon, ScaleMode.ScaleToFit);
            TooltipHandler.TipRegion(rect, tooltip);
        }

        /// <summary>
        /// Thin custom scrollbar. The scroll offset and drag state are passed by ref so any list
        /// can reuse it. When the content fits, dragging stops and the offset is reset to 0.
        /// Otherwise the offset is clamped to 0..(view height − view port height) before the thumb
        /// is placed.
        /// </summary>
        private void DrawSlimScrollbar(Rect outRect, Rect viewRect, ref Vector2 scroll, ref bool dragging, ref float dragOffset)
        {
            if (viewRect.height <= outRect.height)
            {
                dragging = false;
                scroll.y = 0f;
                return;
            }

            float maxScroll = viewRect.height - outRect.height;
            scroll.y = Mathf.Clamp(scroll.y, 0f, maxScroll);

            Rect track = new Rect(outRect.xMax - 4f, outRect.y + 2f, 3f, outRect.height - 4f);
            // The thumb height is proportional to the visible fraction of the content, with a 32
            // px minimum. For example, a 400 px view port over 800 px of content gives a 396 px
            // track and a 198 px thumb. With maxScroll 400 and a scroll of 200, the thumb top sits
            // 99 px down the track.
            float thumbHeight = Mathf.Max(32f, track.height * (outRect.height / viewRect.height));
            float thumbY = track.y + ((track.height - thumbHeight) * (scroll.y / maxScroll));
            Rect thumb = new Rect(track.x, thumbY, track.width, thumbHeight);

            Widgets.DrawBoxSolid(track, new Color(0.02f, 0.02f, 0.02f, 0.25f));
            Widgets.DrawBoxSolid(thumb, Mouse.IsOver(thumb) || dragging ? new Color(0.62f, 0.66f, 0.7f, 0.95f) : new Color(0.38f, 0.42f, 0.46f, 0.88f));

            Event current = Event.current;
            // When the thumb is grabbed, the distance from the thumb top to the cursor is stored,
            // so the thumb does not jump under the cursor while dragging.
            if (current.type == EventType.MouseDown && current.button == 0 && Mouse.IsOver(thumb))
            {
                dragging = true;
                dragOffset = current.mousePosition.y - thumb.y;
                current.Use();
                return;
            }

            // A click on the bare track starts a drag with the thumb centred on the cursor (offset
            // is half the thumb height) and jumps the scroll there at once.
            if (current.type == EventType.MouseDown && current.button == 0 && Mouse.IsOver(track))
            {
                dragging = true;
                dragOffset = thumbHeight * 0.5f;
                scroll.y = ScrollbarYFromMouse(track, thumbHeight, maxScroll, current.mousePosition.y, dragOffset);
                current.Use();
                return;
            }

            if (current.type == EventType.MouseDrag && dragging)
            {
                scroll.y = ScrollbarYFromMouse(track, thumbHeight, maxScroll, current.mousePosition.y, dragOffset);
                current.Use();
                return;
            }

            // rawType is read so a button release still ends the drag even after the event has
            // been consumed.
            if (current.rawType == EventType.MouseUp)
            {
                dragging = false;
            }
        }

        /// <summary>
        /// Inverts the thumb placement to get a scroll offset. The thumb top is the cursor minus
        /// the grab offset, clamped to the track, and its fraction of the track's free travel is
        /// scaled to maxScroll. For example, with track.y 10, a 198 px thumb on a 396 px track
        /// (travel 198), a cursor at 150, an offset of 99 and maxScroll 400, the thumb top is 51
        /// and the scroll is 41/198 × 400 ≈ 82.8. The Max(1) keeps the divisor non-zero when the
        /// thumb fills the track.
        /// </summary>
        private float ScrollbarYFromMouse(Rect track, float thumbHeight, float maxScroll, float mouseY, float dragOffset)
        {
            float trackTravel = Mathf.Max(1f, track.height - thumbHeight);
            float thumbY = Mathf.Clamp(mouseY - dragOffset, track.y, track.y + trackTravel);
            return ((thumbY - track.y) / trackTravel) * maxScroll;
        }

        /// <summary>
        /// Right side of the pair view. It resolves pawn two, fetches the bond profile for the pair
        /// from the component, and lays out a 74 px header, a 244 px block of bars and tags, and a
        /// history list in the remaining height. Without a component, a pawn two or a profile, only
        /// a prompt to pick two pawns is shown.
        /// </summary>
        private void DrawPairDetails(Rect rect, List<Pawn> pawns, Pawn first)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.06f, 0.07f, 0.08f, 0.15f));
            Rect inner = rect.ContractedBy(12f);
            Pawn second = ResolveSecondPawn(pawns, first);

            RimRelationsComponent component = RimRelationsUtility.Component;
            BondProfile profile = component == null || first == null || second == null ? null : component.GetOrCreate(first, second);
            if (profile == null || second == null)
            {
                Widgets.Label(inner, "RR_SelectTwoPawnsToSeeBond".Translate());
                return;
            }

            DrawPairHeader(new Rect(inner.x, inner.y, inner.width, 74f), first, second);
            Rect meters = new Rect(inner.x, inner.y + 88f, inner.width, 244f);
            DrawEmotionBars(meters, first, second, profile);
            Rect history = new Rect(inner.x, meters.yMax + 16f, inner.width, inner.yMax - meters.yMax - 16f);
            DrawPairHistory(history, profile, first);
        }

        /// <summary>
        /// Keeps the stored pawn two if it is still in the list and differs from pawn one.
        /// Otherwise it takes the first other pawn in sorted order and writes its id back, or -1
        /// when pawn one is the only colonist. For example, with [A, B, C], pawn one A and a stored
        /// id that is A's, the result is B.
        /// </summary>
        private Pawn ResolveSecondPawn(List<Pawn> pawns, Pawn first)
        {
            Pawn second = pawns.FirstOrDefault(pawn => pawn.thingIDNumber == selectedOtherPawnId && pawn != first);
            if (second == null)
            {
                second = pawns.FirstOrDefault(pawn => pawn != first);
                selectedOtherPawnId = second == null ? -1 : second.thingIDNumber;
            }

            return second;
        }

        /// <summary>
        /// Horizontal strip of pawn cards that leaves out pawn one. Cards are 116 px wide, placed
        /// every 122 px, and the view is never narrower than its port. A click on a card stores
        /// that pawn as pawn two, and the current pawn two is shown highlighted.
        /// </summary>
        private void DrawSecondPawnSelector(Rect rect, List<Pawn> pawns, Pawn first, Pawn selectedSecond)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.06f, 0.07f, 0.08f, 0.2f));
            Widgets.Label(new Rect(rect.x + 8f, rect.y + 6f, rect.width - 16f, 22f), "RR_SecondPawn".Translate());
            Rect outerRect = new Rect(rect.x + 8f, rect.y + 30f, rect.width - 16f, 42f);
            Rect viewRect = new Rect(0f, 0f, Mathf.Max(outerRect.width, pawns.Count(pawn => pawn != first) * 122f), 42f);
            Widgets.BeginScrollView(outerRect, ref otherPawnScroll, viewRect, true);

            float x = 0f;
            int index = 0;
            foreach (Pawn pawn in pawns.Where(pawn => pawn != first))
            {
                Rect card = new Rect(x, 0f, 116f, 36f);
                if (pawn == selectedSecond)
                {
                    Widgets.DrawBoxSolid(card, new Color(0.42f, 0.36f, 0.22f, 0.82f));
                }
                else
                {
                    DrawFlatBand(card, index);
                    Widgets.DrawHighlightIfMouseover(card);
                }

                DrawPawnPortrait(new Rect(card.x + 4f, card.y + 4f, 28f, 28f), pawn, false);
                Widgets.Label(new Rect(card.x + 38f, card.y + 8f, card.width - 42f, 22f), pawn.LabelShortCap);
                if (Widgets.ButtonInvisible(card))
                {
                    selectedOtherPawnId = pawn.thingIDNumber;
                }

                x += 122f;
                index++;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Pair banner: pawn one's portrait on the left, pawn two's on the right, the names joined
        /// by an arrow in the middle, and a relation chip below the names.
        /// </summary>
        private void DrawPairHeader(Rect rect, Pawn first, Pawn second)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.09f, 0.1f, 0.11f, 0.72f));
            DrawPawnPortrait(new Rect(rect.x + 10f, rect.y + 10f, 54f, 54f), first, false);
            DrawPawnPortrait(new Rect(rect.x + rect.width - 64f, rect.y + 10f, 54f, 54f), second, false);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(new Rect(rect.x + 76f, rect.y + 12f, rect.width - 152f, 26f), first.LabelShortCap + " -> " + second.LabelShortCap);
            DrawRelationStatusChip(new Rect(rect.x + 76f, rect.y + 40f, rect.width - 152f, 22f), PairRelationLabel(first, second));
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Returns empty for null. A pawn that is both a slave and a prisoner of the colony is
        /// reported as a slave, because that check runs first. Any other pawn is labelled a
        /// colonist.
        /// </summary>
        private string PawnStatusLabel(Pawn pawn)
        {
            if (pawn == null)
            {
                return string.Empty;
            }

            if (pawn.IsSlaveOfColony)
            {
                return "RR_Slave".Translate().ToString();
            }

            if (pawn.IsPrisonerOfColony)
            {
                return "RR_Prisoner".Translate().ToString();
            }

            return "RR_Colonist".Translate().ToString();
        }

        /// <summary>
        /// Chip width is 7 px per character plus 20, at least 70 and at most the available width,
        /// and the chip is centred in the row. A 10-character label gives 90 px.
        /// </summary>
        private void DrawRelationStatusChip(Rect rect, string label)
        {
            float width = Mathf.Min(rect.width, Mathf.Max(70f, label.Length * 7f + 20f));
            Rect chip = new Rect(rect.x + ((rect.width - width) * 0.5f), rect.y, width, 22f);
            Widgets.DrawBoxSolid(chip, RelationChipColor(label));

            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = Color.white;
            Widgets.Label(chip, label);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Picks the chip colour by comparing the label with the same translated strings that
        /// PairRelationLabel returns. Any other text, such as a vanilla relation name, falls
        /// through to the gold-brown default.
        /// </summary>
        private Color RelationChipColor(string label)
        {
            if (label == "RR_Enemy".Translate().ToString() || label == "RR_RivalLabel".Translate().ToString())
            {
                return new Color(0.48f, 0.18f, 0.16f, 0.9f);
            }

            if (label == "RR_Friend".Translate().ToString() || label == "RR_CloseFriend".Translate().ToString())
            {
                return new Color(0.2f, 0.36f, 0.56f, 0.9f);
            }

            if (label == "RR_NeutralLabel".Translate().ToString())
            {
                return new Color(0.22f, 0.24f, 0.26f, 0.9f);
            }

            return new Color(0.5f, 0.42f, 0.2f, 0.9f);
        }

        /// <summary>
        /// Vanilla family and romance relations win. Each relation from GetRelations(second, first)
        /// is given its gender-specific label for first, and the results are joined into a comma
        /// list. Only when none yields a label is first's own opinion of second banded: 40 or more
        /// is close friend, 20–39 friend, −40 or less enemy, −39 to −20 rival, and anything else
        /// neutral. For example, an opinion of 25 gives Friend.
        /// </summary>
        private string PairRelationLabel(Pawn first, Pawn second)
        {
            if (first == null || second == null)
            {
                return string.Empty;
            }

            List<string> direct = PawnRelationUtility.GetRelations(second, first)
                .Select(relation => relation.GetGenderSpecificLabel(first).CapitalizeFirst())
                .Where(label => !label.NullOrEmpty())
                .ToList();

            if (direct.Count > 0)
            {
                return direct.ToCommaList();
            }

            // When the relations tracker is missing, the opinion counts as 0 and the label is
            // neutral.
            int like = first.relations == null ? 0 : first.relations.OpinionOf(second);
            if (like >= 40)
            {
                return "RR_CloseFriend".Translate().ToString();
            }

            if (like >= 20)
            {
                return "RR_Friend".Translate().ToString();
            }

            if (like <= -40)
            {
                return "RR_Enemy".Translate().ToString();
            }

            if (like <= -20)
            {
                return "RR_RivalLabel".Translate().ToString();
            }

            return "RR_NeutralLabel".Translate().ToString();
        }

        /// <summary>
        /// Builds the five bars for the pair. Like is the two-way average from LiveOpinion over
        /// −100..100, Trust covers −80..80, and Respect, Anger and Protection start at 0 with
        /// maxima of 80, 100 and 100. Rows are 34 px tall and placed every 44 px, and the tag row
        /// follows the last bar.
        /// </summary>
        private void DrawEmotionBars(Rect rect, Pawn first, Pawn second, BondProfile profile)
        {
            float like = LiveOpinion(first, second);
            float tension = GetTension(profile);

            EmotionMetric[] metrics =
            {
                new EmotionMetric("Like", like, -100f, 100f, new Color(0.25f, 0.62f, 0.42f)),
                new EmotionMetric("Trust", profile.Trust, -80f, 80f, new Color(0.22f, 0.48f, 0.78f)),
                new EmotionMetric("Respect", profile.ProfessionalRespect, 0f, 80f, new Color(0.36f, 0.62f, 0.78f)),
                new EmotionMetric("Anger", profile.HiddenResentment, 0f, 100f, new Color(0.84f, 0.31f, 0.2f)),
                new EmotionMetric("Protection", profile.Protection, 0f, 100f, new Color(0.3f, 0.7f, 0.58f))
            };

            float y = rect.y;
            int rowIndex = 0;
            foreach (EmotionMetric metric in metrics)
            {
                DrawEmotionBar(new Rect(rect.x, y, rect.width, 34f), metric, rowIndex);
                y += 44f;
                rowIndex++;
            }

            DrawEmotionTags(new Rect(rect.x, y + 4f, rect.width, 34f), profile, tension);
        }

        /// <summary>
        /// One bar row: an alternating band, an icon with a tooltip when the label has one, the
        /// translated name, a centred bar from x+150 that ends 70 px before the right edge, and the
        /// value rounded to a whole number at the right.
        /// </summary>
        private void DrawEmotionBar(Rect rect, EmotionMetric metric, int index)
        {
            DrawFlatBand(rect, index);
            Texture2D icon = EmotionIcon(metric.Label);
            Rect iconRect = new Rect(rect.x + 10f, rect.y + 7f, 18f, 18f);
            if (icon != null)
            {
                GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit);
                TooltipHandler.TipRegion(iconRect, MetricTooltip(metric));
            }
            Widgets.Label(new Rect(rect.x + 38f, rect.y + 1f, 116f, 28f), MetricLabel(metric.Label));

            Rect bar = new Rect(rect.x + 150f, rect.y + 9f, rect.width - 220f, 10f);
            Widgets.DrawBoxSolid(bar, new Color(0.02f, 0.02f, 0.02f, 0.58f));
            DrawCenteredBarFill(bar, metric);

            Text.Anchor = TextAnchor.MiddleRight;
            Widgets.Label(new Rect(rect.x + rect.width - 58f, rect.y + 3f, 50f, 20f), metric.Value.ToString("0"));
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Maps the metric key to its tooltip text. An unknown key returns an empty string.
        /// </summary>
        private string MetricTooltip(EmotionMetric metric)
        {
            if (metric.Label == "Like")
            {
                return "RR_MetricTooltipLike".Translate();
            }

            if (metric.Label == "Trust")
            {
                return "RR_MetricTooltipTrust".Translate();
            }

            if (metric.Label == "Respect")
            {
                return "RR_MetricTooltipRespect".Translate();
            }

            if (metric.Label == "Anger")
            {
                return "RR_MetricTooltipAnger".Translate();
            }

            if (metric.Label == "Protection")
            {
                return "RR_MetricTooltipProtection".Translate();
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps a metric key to its translated display name. An unknown key is returned unchanged.
        /// </summary>
        private string MetricLabel(string label)
        {
            if (label == "Like")
            {
                return "RR_Like".Translate().ToString();
            }

            if (label == "Trust")
            {
                return "RR_Trust".Translate().ToString();
            }

            if (label == "Respect")
            {
                return "RR_Respect".Translate().ToString();
            }

            if (label == "Anger")
            {
                return "RR_Anger".Translate().ToString();
            }

            if (label == "Protection")
            {
                return "RR_Protection".Translate().ToString();
            }

            return label;
        }

        /// <summary>
        /// Zero sits at the bar's centre. Positive values fill rightward as a share of Max in the
        /// metric's own colour, and negative values fill leftward as a share of −Min in
        /// NegativeMetricColor. For example, Trust −40 with Min −80 on a 200 px bar fills 50 px to
        /// the left of centre. The Max(1) guards stop a divide by zero for metrics whose Min or Max
        /// is 0.
        /// </summary>
        private void DrawCenteredBarFill(Rect bar, EmotionMetric metric)
        {
            float center = bar.x + (bar.width * 0.5f);
            float half = bar.width * 0.5f;
            float maxAbs = Mathf.Max(1f, metric.Max);
            float minAbs = Mathf.Max(1f, -metric.Min);
            float value = Mathf.Clamp(metric.Value, metric.Min, metric.Max);

            if (value > 0f)
            {
                float fillWidth = half * Mathf.Clamp01(value / maxAbs);
                Widgets.DrawBoxSolid(new Rect(center, bar.y, fillWidth, bar.height), metric.Color);
            }
            else if (value < 0f)
            {
                float fillWidth = half * Mathf.Clamp01((-value) / minAbs);
                Widgets.DrawBoxSolid(new Rect(center - fillWidth, bar.y, fillWidth, bar.height), NegativeMetricColor);
            }

            // A light 2 px tick that sticks out 2 px above and below the bar marks the zero point.
            Widgets.DrawBoxSolid(new Rect(center - 1f, bar.y - 2f, 2f, bar.height + 4f), new Color(0.78f, 0.78f, 0.78f, 0.88f));
        }

        /// <summary>
        /// Shared fill colour for every negative value, whatever the metric's own colour.
        /// </summary>
        private static readonly Color NegativeMetricColor = new Color(0.72f, 0.25f, 0.22f);

        /// <summary>
        /// Adds up to three tags left to right. Protective shows at protection 10 or more, admired
        /// at secret admiration 10 or more, and a rivalry tag with its rounded value at rivalry 8
        /// or more. Each tag returns the next x, and the rivalry tag's return is not needed because
        /// it comes last.
        /// </summary>
        private void DrawEmotionTags(Rect rect, BondProfile profile, float tension)
        {
            float x = rect.x;

            if (profile.Protection >= 10f)
            {
                x = DrawSmallEmotionTag(x, rect.y, "RR_Protective".Translate().ToString(), new Color(0.3f, 0.7f, 0.58f));
            }

            if (profile.SecretAdmiration >= 10f)
            {
                x = DrawSmallEmotionTag(x, rect.y, "RR_Admired".Translate().ToString(), new Color(0.56f, 0.4f, 0.78f));
            }

            if (profile.Rivalry >= 8f)
            {
                DrawSmallEmotionTag(x, rect.y, "RR_RivalryValue".Translate(profile.Rivalry.ToString("0").Named("VALUE")), new Color(0.86f, 0.66f, 0.25f));
            }
        }

        /// <summary>
        /// The width is 7 px per character plus 16, at least 78. The return value is the tag's
        /// right edge plus an 8 px gap, which is where the next tag starts.
        /// </summary>
        private float DrawSmallEmotionTag(float x, float y, string label, Color color)
        {
            float width = Mathf.Max(78f, label.Length * 7f + 16f);
            Rect rect = new Rect(x, y, width, 24f);
            Widgets.DrawBoxSolid(rect, color);
            GUI.color = Color.white;
            Widgets.Label(new Rect(rect.x + 7f, rect.y + 3f, rect.width - 14f, 20f), label);
            GUI.color = Color.white;
            return rect.xMax + 8f;
        }

        /// <summary>
        /// History for the pair as seen by pawn one. Memories are reversed so the newest comes
        /// first, filtered by RimRelationsText.ShouldShowMemory, grouped, and cut to four rows.
        /// Rows are 28 px tall and placed every 30 px. Two cases show the no-history text: no
        /// memories at all, and memories that the filter removes entirely.
        /// </summary>
        private void DrawPairHistory(Rect rect, BondProfile profile, Pawn viewer)
        {
            Widgets.Label(new Rect(rect.x + 10f, rect.y + 8f, rect.width - 20f, 22f), "RR_History".Translate());
            Rect list = new Rect(rect.x, rect.y + 34f, rect.width, rect.height - 34f);
            if (profile.Memories == null || profile.Memories.Count == 0)
            {
                GUI.color = Color.gray;
                Widgets.Label(new Rect(list.x + 10f, list.y, list.width - 20f, 24f), "RR_NoRecentHistory".Translate());
                GUI.color = Color.white;
                return;
            }

            // Reversing before grouping makes each row's Source the most recent memory of its
            // label and sign. The buckets then come out ordered by their newest entry, so Take(4)
            // keeps the four most recently touched groups.
            List<HistoryRow> rows = GroupHistoryRows(profile.Memories
                .AsEnumerable()
                .Reverse()
                .Where(memory => RimRelationsText.ShouldShowMemory(memory, viewer))
                .ToList(), viewer)
                .Take(4)
                .ToList();
            if (rows.Count == 0)
            {
                GUI.color = Color.gray;
                Widgets.Label(new Rect(list.x + 10f, list.y, list.width - 20f, 24f), "RR_NoRecentHistory".Translate());
                GUI.color = Color.white;
                return;
            }

            float rowY = list.y;
            // The loop also stops once a row would start within 24 px of the list bottom, so a
            // short panel shows fewer than four rows.
            for (int index = 0; index < rows.Count && rowY < list.yMax - 24f; index++)
            {
                HistoryRow row = rows[index];
                Rect rowRect = new Rect(list.x, rowY, list.width, 28f);
                DrawFlatBand(rowRect, index);

                // The tint comes from the bucket's summed weight, not from any single memory. A
                // group whose weights sum to zero is tinted green.
                Widgets.DrawBoxSolid(rowRect.ContractedBy(1f), row.Weight >= 0f ? new Color(0.12f, 0.24f, 0.16f, 0.18f) : new Color(0.28f, 0.1f, 0.09f, 0.2f));

                DrawHistoryIcon(new Rect(rowRect.x + 8f, rowRect.y + 5f, 18f, 18f), row.Source);
                Widgets.Label(new Rect(rowRect.x + 32f, rowRect.y + 4f, rowRect.width * 0.4f - 22f, 22f), HistoryDisplayLabel(row).CapitalizeFirst());

                // The columns sit at fixed fractions of the row: the label starts after the icon
                // and takes about 40% of the width, the change text sits at 48% and the mood note
                // at 74%.
                string change = MemoryEffectText(row);
                GUI.color = row.Weight >= 0f ? new Color(0.25f, 0.95f, 0.3f) : new Color(0.95f, 0.32f, 0.25f);
                Widgets.Label(new Rect(rowRect.x + (rowRect.width * 0.48f), rowRect.y + 4f, rowRect.width * 0.24f, 22f), change);

                string mood = MemoryMoodText(row);
                if (!mood.NullOrEmpty())
                {
                    GUI.color = new Color(0.95f, 0.55f, 0.45f);
                    Widgets.Label(new Rect(rowRect.x + (rowRect.width * 0.74f), rowRect.y + 4f, (rowRect.width * 0.26f) - 10f, 22f), mood);
                }

                GUI.color = Color.white;
                TooltipHandler.TipRegion(rowRect, HistoryTooltipText(row));
                rowY += 30f;
            }
        }

        /// <summary>
        /// Buckets memories by display label and sign, in their incoming order, using a linear
        /// search through the buckets built so far. The same label with opposite signs yields two
        /// rows. For example, chat entries of +2, +3 and −1 give one chat row with weight 5 and
        /// count 2, and another with weight −1 and count 1.
        /// </summary>
        private List<HistoryRow> GroupHistoryRows(List<SocialMemoryEntry> memories, Pawn viewer)
        {
            List<HistoryRow> rows = new List<HistoryRow>();
            foreach (SocialMemoryEntry memory in memories)
            {
                string label = RimRelationsText.MemoryLabel(memory, viewer);
                bool positive = memory.Weight >= 0f;
                HistoryRow row = rows.FirstOrDefault(item => item.Label == label && item.Positive == positive);
                if (row == null)
                {
                    rows.Add(new HistoryRow(memory, label));
                }
                else
                {
                    row.Weight += memory.Weight;
                    row.Count++;
                }
            }

            return rows;
        }

        /// <summary>
        /// A single memory shows its plain label. A bucket of two or more uses the counted format
        /// with the label and count as arguments.
        /// </summary>
        private string HistoryDisplayLabel(HistoryRow row)
        {
            return row.Count <= 1 ? row.Label : "RR_HistoryCount".Translate(row.Label.Named("LABEL"), row.Count.Named("COUNT")).ToString();
        }

        /// <summary>
        /// Icon chip for one memory. The default is "+" on green for a weight of 0 or more and "x"
        /// on red otherwise. Case-sensitive substring checks on the memory label then override it,
        /// with the first match winning: talk-like words give "..." on blue, romance-like words
        /// give "*" on purple, and care-like words give "+" on teal.
        /// </summary>
        private void DrawHistoryIcon(Rect rect, SocialMemoryEntry memory)
        {
            bool positive = memory.Weight >= 0f;
            string label = memory.Label ?? string.Empty;
            string symbol = positive ? "+" : "x";
            Color color = positive ? new Color(0.18f, 0.42f, 0.28f, 0.92f) : new Color(0.5f, 0.18f, 0.16f, 0.92f);

            if (label.Contains("talk") || label.Contains("chat") || label.Contains("convert") || label.Contains("peace"))
            {
                symbol = "...";
                color = new Color(0.2f, 0.34f, 0.54f, 0.92f);
            }
            else if (label.Contains("romance") || label.Contains("intimacy") || label.Contains("admired") || label.Contains("lover"))
            {
                symbol = "*";
                color = new Color(0.42f, 0.28f, 0.56f, 0.92f);
            }
            else if (label.Contains("rescue") || label.Contains("treated") || label.Contains("safe") || label.Contains("fed") || label.Contains("released") || label.Contains("recruit") || label.Contains("care") || label.Contains("helped someone close"))
            {
                symbol = "+";
                color = new Color(0.24f, 0.48f, 0.42f, 0.92f);
            }

            Widgets.DrawBoxSolid(rect, color);
            Text.Font = GameFont.Tiny;
            Text.Anchor = TextAnchor.MiddleCenter;
            GUI.color = Color.white;
            Widgets.Label(rect, symbol);
            GUI.color = Color.white;
            Text.Anchor = TextAnchor.UpperLeft;
            Text.Font = GameFont.Small;
        }

        /// <summary>
        /// Describes the bucket's effect using the size of its summed weight, formatted "0.#"
        /// (−2.34 gives "2.3"). Keywords are read from the Source memory's label. For a negative
        /// sum, conflict words report an anger increase and everything else a trust loss. For a sum
        /// of 0 or more, the keywords are checked in order: peace gives less anger, contest gives
        /// respect, rescue-type words give protection, admiration, lover or romance give
        /// admiration, and anything else gives a trust gain.
        /// </summary>
        private string MemoryEffectText(HistoryRow row)
        {
            float value = Mathf.Abs(row.Weight);
            string tag = row.Source == null ? string.Empty : row.Source.Label ?? string.Empty;

            if (row.Weight < 0f)
            {
                if (tag.Contains("clash") || tag.Contains("argument") || tag.Contains("angry") ||
                    tag.Contains("grudge") || tag.Contains("insult") || tag.Contains("slight") ||
                    tag.Contains("reject") || tag.Contains("broke") || tag.Contains("breakup") ||
                    tag.Contains("divorce") || tag.Contains("cheated") || tag.Contains("fight") ||
                    tag.Contains("fought") || tag.Contains("enslave") || tag.Contains("execute") ||
                    tag.Contains("arrest"))
                {
                    return "RR_HistoryEffectAngerPos".Translate(value.ToString("0.#").Named("VALUE")).ToString();
                }

                return "RR_HistoryEffectTrustNeg".Translate(value.ToString("0.#").Named("VALUE")).ToString();
            }

            // The order of these checks decides the outcome for a label that contains several
            // keywords. A label with both "peace" and "contest" reports the anger drop.
            if (tag.Contains("peace"))
            {
                return "RR_HistoryEffectAngerNeg".Translate(value.ToString("0.#").Named("VALUE")).ToString();
            }

            if (tag.Contains("contest"))
            {
                return "RR_HistoryEffectRespectPos".Translate(value.ToString("0.#").Named("VALUE")).ToString();
            }

            if (tag.Contains("safe") || tag.Contains("rescue") || tag.Contains("released"))
            {
                return "RR_HistoryEffectProtectionPos".Translate(value.ToString("0.#").Named("VALUE")).ToString();
            }

            if (tag.Contains("admired") || tag.Contains("lover"))
            {
                return "RR_HistoryEffectAdmirePos".Translate(value.ToString("0.#").Named("VALUE")).ToString();
            }

            if (tag.Contains("romance"))
            {
                return "RR_HistoryEffectAdmirePos".Translate(value.ToString("0.#").Named("VALUE")).ToString();
            }

            return "RR_HistoryEffectTrustPos".Translate(value.ToString("0.#").Named("VALUE")).ToString();
        }

        /// <summary>
        /// A mood note appears only for a bucket whose summed weight is negative and whose source
        /// label is mood-relevant. It shows the signed sum, so −6 becomes "-6".
        /// </summary>
        private string MemoryMoodText(HistoryRow row)
        {
            if (row.Weight >= 0f || !MoodRelevantMemory(row.Source))
            {
                return string.Empty;
            }

            return "RR_HistoryMood".Translate(SignedMemoryValue(row.Weight).Named("VALUE")).ToString();
        }

        /// <summary>
        /// Tooltip made of a reason line chosen by the first keyword group that matches the source
        /// label, a line with MemoryEffectText's change, and, when MemoryMoodText returns
        /// something, a mood line. A missing row, source or label gives the generic text. Because
        /// the order decides, a label containing both "care" and "insult" gets the care reason.
        /// </summary>
        private string HistoryTooltipText(HistoryRow row)
        {
            if (row == null || row.Source == null || row.Source.Label == null)
            {
                return "RR_HistoryTooltipGeneric".Translate();
            }

            string tag = row.Source.Label;
            string reason;
            if (tag.Contains("treated") || tag.Contains("care"))
            {
                reason = "RR_HistoryTooltipCare".Translate();
            }
            else if (tag.Contains("rescue") || tag.Contains("safe") || tag.Contains("released"))
            {
                reason = "RR_HistoryTooltipRescue".Translate();
            }
            else if (tag.Contains("fed") || tag.Contains("baby"))
            {
                reason = "RR_HistoryTooltipSupport".Translate();
            }
            else if (tag.Contains("chat") || tag.Contains("talk"))
            {
                reason = "RR_HistoryTooltipTalk".Translate();
            }
            else if (tag.Contains("romance") || tag.Contains("lover") || tag.Contains("intimacy"))
            {
                reason = "RR_HistoryTooltipRomance".Translate();
            }
            else if (tag.Contains("recruit") || tag.Contains("convert"))
            {
                reason = "RR_HistoryTooltipPressure".Translate();
            }
            else if (tag.Contains("insult") || tag.Contains("slight") || tag.Contains("argument"))
            {
                reason = "RR_HistoryTooltipHostility".Translate();
            }
            else if (tag.Contains("hurt") || tag.Contains("hit") || tag.Contains("fight") || tag.Contains("fought") || tag.Contains("execute") || tag.Contains("arrest") || tag.Contains("enslave"))
            {
                reason = "RR_HistoryTooltipViolence".Translate();
            }
            else if (tag.Contains("reject") || tag.Contains("broke") || tag.Contains("breakup") || tag.Contains("divorce") || tag.Contains("cheated"))
            {
                reason = "RR_HistoryTooltipRelationshipDamage".Translate();
            }
            else if (tag.Contains("peace"))
            {
                reason = "RR_HistoryTooltipPeace".Translate();
            }
            else if (tag.Contains("contest") || tag.Contains("admired"))
            {
                reason = "RR_HistoryTooltipRespectAdmire".Translate();
            }
            else if (tag.Contains("clicked") || tag.Contains("clash"))
            {
                reason = "RR_HistoryTooltipPersonality".Translate();
            }
            else if (tag.Contains("grudge") || tag.Contains("angry"))
            {
                reason = "RR_HistoryTooltipResentment".Translate();
            }
            else
            {
                reason = "RR_HistoryTooltipEventChange".Translate();
            }

            string mainChange = reason + "\n" + "RR_HistoryTooltipMainChange".Translate(MemoryEffectText(row).Named("VALUE"));
            string mood = MemoryMoodText(row);
            if (!mood.NullOrEmpty())
            {
                mainChange += "\n" + "RR_HistoryTooltipMoodNote".Translate(mood.Named("VALUE"));
            }

            return mainChange;
        }

        /// <summary>
        /// Null-safe keyword test for memories that the history shows with a mood note. The
        /// matching is plain case-sensitive substring search.
        /// </summary>
        private bool MoodRelevantMemory(SocialMemoryEntry memory)
        {
            if (memory == null || memory.Label == null)
            {
                return false;
            }

            string label = memory.Label;
            return label.Contains("hit") || label.Contains("hurt") || label.Contains("insult") ||
                label.Contains("slight") || label.Contains("reject") || label.Contains("broke") ||
                label.Contains("breakup") || label.Contains("divorce") || label.Contains("cheated") ||
                label.Contains("fight") || label.Contains("fought") || label.Contains("enslave") ||
                label.Contains("execute") || label.Contains("arrest") || label.Contains("pressured") || label.Contains("clash") || label.Contains("argument") ||
                label.Contains("angry") || label.Contains("grudge");
        }

        /// <summary>
        /// Zero and positive values get an explicit "+". Negatives already carry their minus sign
        /// from formatting, so 2.5 gives "+2.5" and −3 gives "-3".
        /// </summary>
        private string SignedMemoryValue(float value)
        {
            return value < 0f ? value.ToString("0.#") : "+" + value.ToString("0.#");
        }

        /// <summary>
        /// Returns the cached icon for a metric key, building all five on first use. An unknown key
        /// returns null, and DrawEmotionBar then skips both the icon and its tooltip.
        /// </summary>
        private Texture2D EmotionIcon(string label)
        {
            EnsureEmotionIcons();

            if (label == "Like")
            {
                return likeIcon;
            }

            if (label == "Trust")
            {
                return trustIcon;
            }

            if (label == "Respect")
            {
                return respectIcon;
            }

            if (label == "Anger")
            {
                return angerIcon;
            }

            if (label == "Protection")
            {
                return protectionIcon;
            }

            return null;
        }

        /// <summary>
        /// All five icons are assigned together in this method, so likeIcon alone serves as the
        /// marker that the set has already been built.
        /// </summary>
        private static void EnsureEmotionIcons()
        {
            if (likeIcon != null)
            {
                return;
            }

            Color color = new Color(0.72f, 0.74f, 0.76f, 0.95f);
            likeIcon = CreateHeartIcon(color);
            trustIcon = CreateTrustIcon(color);
            respectIcon = CreateRespectIcon(color);
            angerIcon = CreateAngerIcon(color);
            protectionIcon = CreateProtectionIcon(color);
        }

        /// <summary>
        /// Blank 32×32 RGBA canvas with no mipmaps. Point filtering keeps hard pixel edges when the
        /// icon is scaled. Every pixel is set to Color.clear first so that only what later helpers
        /// paint shows up. Callers must call Apply after painting.
        /// </summary>
        private static Texture2D NewIconTexture()
        {
            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            for (int x = 0; x < 32; x++)
            {
                for (int y = 0; y < 32; y++)
                {
                    texture.SetPixel(x, y, Color.clear);
                }
            }
            return texture;
        }

        /// <summary>
        /// Fills the pixels inside the heart curve (x²+y²−c)³ − x²y³ ≤ 0. Pixel coordinates are
        /// centred on (15.5, 14) and divided by 14, and c is 0.35, which sets the shape's size
        /// within the canvas.
        /// </summary>
        private static Texture2D CreateHeartIcon(Color color)
        {
            Texture2D texture = NewIconTexture();
            for (int x = 0; x < 32; x++)
            {
                for (int y = 0; y < 32; y++)
                {
                    float nx = (x - 15.5f) / 14f;
                    float ny = (y - 14f) / 14f;
                    float value = (nx * nx) + (ny * ny) - 0.35f;
                    if ((value * value * value) - (nx * nx * ny * ny * ny) <= 0f)
                    {
                        texture.SetPixel(x, y, color);
                    }
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Paints a filled shield, then erases two joined thick strokes, (11,16) to (15,20) to
        /// (22,12), with Color.clear so the mark shows as a cut-out.
        /// </summary>
        private static Texture2D CreateTrustIcon(Color color)
        {
            Texture2D texture = NewIconTexture();
            DrawFilledShield(texture, color);
            Color cut = Color.clear;
            DrawThickLine(texture, 11, 16, 15, 20, cut, 2);
            DrawThickLine(texture, 15, 20, 22, 12, cut, 2);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Ten 2-radius strokes joined end to end, starting and ending at (16,4), trace a closed
        /// five-pointed star outline.
        /// </summary>
        private static Texture2D CreateRespectIcon(Color color)
        {
            Texture2D texture = NewIconTexture();
            DrawThickLine(texture, 16, 4, 19, 13, color, 2);
            DrawThickLine(texture, 19, 13, 28, 13, color, 2);
            DrawThickLine(texture, 28, 13, 21, 18, color, 2);
            DrawThickLine(texture, 21, 18, 24, 28, color, 2);
            DrawThickLine(texture, 24, 28, 16, 22, color, 2);
            DrawThickLine(texture, 16, 22, 8, 28, color, 2);
            DrawThickLine(texture, 8, 28, 11, 18, color, 2);
            DrawThickLine(texture, 11, 18, 4, 13, color, 2);
            DrawThickLine(texture, 4, 13, 13, 13, color, 2);
            DrawThickLine(texture, 13, 13, 16, 4, color, 2);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Two crossing diagonals of radius 3 from corner to corner of the (8..24) square form an
        /// X.
        /// </summary>
        private static Texture2D CreateAngerIcon(Color color)
        {
            Texture2D texture = NewIconTexture();
            DrawThickLine(texture, 8, 8, 24, 24, color, 3);
            DrawThickLine(texture, 24, 8, 8, 24, color, 3);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Shield with a plus shape cleared from it: a 4×12 vertical block at (14,11) and a 12×4
        /// horizontal block at (10,15) that overlap at the centre.
        /// </summary>
        private static Texture2D CreateProtectionIcon(Color color)
        {
            Texture2D texture = NewIconTexture();
            DrawFilledShield(texture, color);
            Color cross = Color.clear;
            DrawRectPixels(texture, 14, 11, 4, 12, cross);
            DrawRectPixels(texture, 10, 15, 12, 4, cross);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Fills rows 5 to 27 around x = 16. t runs from 0 at row 27 to 1 at row 5. The half-width
        /// eases from 10 to 8 over the first 55% of t, then narrows to 0. For example, row 27 spans
        /// x 6 to 26 and row 5 is the single pixel x = 16. A 17×4 block then squares off rows 24 to
        /// 27 from x 8 to 24.
        /// </summary>
        private static void DrawFilledShield(Texture2D texture, Color color)
        {
            for (int y = 5; y <= 27; y++)
            {
                float t = (27f - y) / 22f;
                float halfWidth = t < 0.55f ? Mathf.Lerp(10f, 8f, t / 0.55f) : Mathf.Lerp(8f, 0f, (t - 0.55f) / 0.45f);
                int left = Mathf.RoundToInt(16f - halfWidth);
                int right = Mathf.RoundToInt(16f + halfWidth);
                for (int x = left; x <= right; x++)
                {
                    SetIconPixel(texture, x, y, color);
                }
            }

            DrawRectPixels(texture, 8, 24, 17, 4, color);
        }

        /// <summary>
        /// Fills the half-open box x..x+width−1 by y..y+height−1. Pixels outside the canvas are
        /// dropped by SetIconPixel.
        /// </summary>
        private static void DrawRectPixels(Texture2D texture, int x, int y, int width, int height, Color color)
        {
            for (int px = x; px < x + width; px++)
            {
                for (int py = y; py < y + height; py++)
                {
                    SetIconPixel(texture, px, py, color);
                }
            }
        }

        /// <summary>
        /// Filled disc using an integer distance test. A radius of 2 sets 13 pixels. Pixels off the
        /// canvas are skipped, so centres near an edge are fine.
        /// </summary>
        private static void DrawCirclePixels(Texture2D texture, int cx, int cy, int radius, Color color)
        {
            int radiusSquared = radius * radius;
            for (int x = cx - radius; x <= cx + radius; x++)
            {
                for (int y = cy - radius; y <= cy + radius; y++)
                {
                    int dx = x - cx;
                    int dy = y - cy;
                    if ((dx * dx) + (dy * dy) <= radiusSquared)
                    {
                        SetIconPixel(texture, x, y, color);
                    }
                }
            }
        }

        /// <summary>
        /// Stamps a disc of radius thickness at each of steps + 1 points interpolated along the
        /// segment, where steps is the longer axis delta, so consecutive stamps are at most one
        /// pixel apart. For example, (8,8) to (24,24) gives 17 stamps. A zero-length segment draws
        /// one disc.
        /// </summary>
        private static void DrawThickLine(Texture2D texture, int x0, int y0, int x1, int y1, Color color, int thickness)
        {
            int dx = Mathf.Abs(x1 - x0);
            int dy = Mathf.Abs(y1 - y0);
            int steps = Mathf.Max(dx, dy);
            if (steps <= 0)
            {
                DrawCirclePixels(texture, x0, y0, thickness, color);
                return;
            }

            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                int x = Mathf.RoundToInt(Mathf.Lerp(x0, x1, t));
                int y = Mathf.RoundToInt(Mathf.Lerp(y0, y1, t));
                DrawCirclePixels(texture, x, y, thickness, color);
            }
        }

        /// <summary>
        /// Bounds check against the fixed 32×32 size that NewIconTexture creates. Any other texture
        /// size would be clipped wrongly.
        /// </summary>
        private static void SetIconPixel(Texture2D texture, int x, int y, Color color)
        {
            if (x < 0 || x >= 32 || y < 0 || y >= 32)
            {
                return;
            }

            texture.SetPixel(x, y, color);
        }

        /// <summary>
        /// Alternates two dark tones by index parity, so adjacent rows stay distinguishable.
        /// </summary>
        private void DrawFlatBand(Rect rect, int index)
        {
            Widgets.DrawBoxSolid(rect, index % 2 == 0 ? new Color(0.09f, 0.1f, 0.11f, 0.68f) : new Color(0.12f, 0.13f, 0.14f, 0.68f));
        }

        /// <summary>
        /// Connection panel layout: a title with the pawn's name, a strip of clickable portraits at
        /// the top right, a row of painted tabs, a 220 px pawn list on the left and bond details
        /// filling the rest.
        /// </summary>
        private void DrawConnectionPanel(Rect canvas, List<Pawn> pawns, Pawn selected, List<List<Pawn>> socialGroups)
        {
            Widgets.DrawBoxSolid(canvas, new Color(0.06f, 0.07f, 0.08f, 0.9f));
            DrawSoftBorder(canvas);

            Rect inner = canvas.ContractedBy(10f);
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inner.x, inner.y, inner.width * 0.55f, 30f), "RR_ConnectionsTitle".Translate(selected.LabelShortCap.Named("PAWN")));
            Text.Font = GameFont.Small;

            DrawPortraitStrip(new Rect(inner.x + 360f, inner.y - 4f, inner.width - 370f, 32f), pawns, selected);
            DrawPanelTabs(new Rect(inner.x, inner.y + 40f, inner.width, 34f));

            Rect left = new Rect(inner.x, inner.y + 84f, 220f, inner.height - 84f);
            Rect right = new Rect(left.xMax + 12f, left.y, inner.width - left.width - 12f, left.height);

            DrawConnectionPawnList(left, pawns, selected);
            DrawConnectionDetails(right, selected, socialGroups);
        }

        /// <summary>
        /// Places portraits from the right edge leftward, every 34 px, starting with the last pawn
        /// in the list. The loop stops after drawing the first portrait whose left edge passes
        /// rect.x, so that portrait may overhang. A click on a portrait selects that pawn.
        /// </summary>
        private void DrawPortraitStrip(Rect rect, List<Pawn> pawns, Pawn selected)
        {
            float x = rect.xMax;
            for (int i = pawns.Count - 1; i >= 0; i--)
            {
                Pawn pawn = pawns[i];
                x -= 34f;
                Rect portraitRect = new Rect(x, rect.y, 28f, 28f);
                Widgets.DrawBoxSolid(portraitRect, pawn == selected ? new Color(0.42f, 0.33f, 0.18f, 0.95f) : new Color(0.1f, 0.12f, 0.14f, 0.95f));
                DrawPawnPortrait(portraitRect.ContractedBy(2f), pawn);
                DrawSoftBorder(portraitRect);

                if (Widgets.ButtonInvisible(portraitRect))
                {
                    selectedPawnId = pawn.thingIDNumber;
                }

                if (x < rect.x)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Paints five tab boxes, the first four overlapping by 2 px and a 122 px settings tab
        /// aligned right. Only the Connection tab is painted as selected. No click handling happens
        /// here.
        /// </summary>
        private void DrawPanelTabs(Rect rect)
        {
            float tabWidth = 126f;
            DrawPanelTab(new Rect(rect.x, rect.y, tabWidth, rect.height), "RR_Colony".Translate().ToString(), false);
            DrawPanelTab(new Rect(rect.x + tabWidth - 2f, rect.y, tabWidth, rect.height), "RR_Members".Translate().ToString(), false);
            DrawPanelTab(new Rect(rect.x + ((tabWidth - 2f) * 2f), rect.y, tabWidth, rect.height), "RR_Connection".Translate().ToString(), true);
            DrawPanelTab(new Rect(rect.x + ((tabWidth - 2f) * 3f), rect.y, tabWidth, rect.height), "RR_Relationships".Translate().ToString(), false);
            DrawPanelTab(new Rect(rect.xMax - 122f, rect.y, 122f, rect.height), "RR_Settings".Translate().ToString(), false);
        }

        private void DrawPanelTab(Rect rect, string label, bool selected)
        {
            Widgets.DrawBoxSolid(rect, selected ? new Color(0.16f, 0.18f, 0.2f, 0.96f) : new Color(0.08f, 0.09f, 0.1f, 0.82f));
            DrawSoftBorder(rect);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(rect.ContractedBy(4f), label);
            Text.Anchor = TextAnchor.UpperLeft;
        }

        /// <summary>
        /// Draws a faint 1 px outline and then restores the previous GUI.color, so callers can use
        /// it without resetting the colour themselves.
        /// </summary>
        private void DrawSoftBorder(Rect rect)
        {
            Color old = GUI.color;
            GUI.color = new Color(0.38f, 0.4f, 0.42f, 0.32f);
            Widgets.DrawBox(rect, 1);
            GUI.color = old;
        }

        /// <summary>
        /// Shortcut that draws the backing box and soft border around the portrait.
        /// </summary>
        private void DrawPawnPortrait(Rect rect, Pawn pawn)
        {
            DrawPawnPortrait(rect, pawn, true);
        }

        /// <summary>
        /// Fetches a south-facing portrait sized to the rect from PortraitsCache and draws it inset
        /// by 2 px. A null pawn leaves only the optional frame.
        /// </summary>
        private void DrawPawnPortrait(Rect rect, Pawn pawn, bool drawBorder)
        {
            if (drawBorder)
            {
                Widgets.DrawBoxSolid(rect, new Color(0.09f, 0.11f, 0.12f, 0.92f));
            }

            if (pawn != null)
            {
                Texture portrait = PortraitsCache.Get(pawn, rect.size, Rot4.South);
                GUI.DrawTexture(rect.ContractedBy(2f), portrait, ScaleMode.ScaleToFit);
            }

            if (drawBorder)
            {
                DrawSoftBorder(rect);
            }
        }

        /// <summary>
        /// Plain selectable list with RimWorld's standard scroll view. Rows are 38 px tall and
        /// placed every 42 px, and 16 px of width is left for the default scrollbar. It shares
        /// pawnScroll with the other pawn lists.
        /// </summary>
        private void DrawConnectionPawnList(Rect rect, List<Pawn> pawns, Pawn selected)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.07f, 0.08f, 0.09f, 0.84f));
            DrawSoftBorder(rect);
            Rect inner = rect.ContractedBy(6f);
            Rect view = new Rect(0f, 0f, inner.width - 16f, pawns.Count * 42f);

            Widgets.BeginScrollView(inner, ref pawnScroll, view);

            float y = 0f;
            foreach (Pawn pawn in pawns)
            {
                Rect row = new Rect(0f, y, view.width, 38f);
                if (pawn == selected)
                {
                    Widgets.DrawBoxSolid(row, new Color(0.42f, 0.36f, 0.22f, 0.86f));
                }
                else
                {
                    Widgets.DrawHighlightIfMouseover(row);
                }

                if (Widgets.ButtonInvisible(row))
                {
                    selectedPawnId = pawn.thingIDNumber;
                }

                DrawPawnPortrait(new Rect(row.x + 6f, row.y + 4f, 30f, 30f), pawn);
                Widgets.Label(new Rect(row.x + 44f, row.y + 8f, row.width - 50f, 22f), pawn.LabelShortCap);
                y += 42f;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Details for the selected pawn: a summary box with its group, average trust and
        /// tense-bond count, then one 96 px row per bond (placed every 106 px), followed by a
        /// recent-history box. The view height is at least the port height and reserves 106 px per
        /// profile plus 76 px for the history box.
        /// </summary>
        private void DrawConnectionDetails(Rect rect, Pawn selected, List<List<Pawn>> socialGroups)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.08f, 0.09f, 0.1f, 0.78f));
            DrawSoftBorder(rect);

            Rect inner = rect.ContractedBy(10f);
            RimRelationsComponent component = RimRelationsUtility.Component;
            if (component == null)
            {
                Widgets.Label(inner, "RR_NoRelationshipDataAvailable".Translate());
                return;
            }

            // Sort key: the size of the averaged live opinion plus trust plus tension, highest
            // first. For example, opinion −50, trust 10 and tension 40 score 100.
            List<BondProfile> profiles = component.ActiveProfilesFor(selected).OrderByDescending(profile => Mathf.Abs(AverageLiveOpinion(profile)) + profile.Trust + GetTension(profile)).ToList();
            SocialClimateReport climate = component.ClimateFor(selected);

            Rect summary = new Rect(inner.x, inner.y, inner.width, 62f);
            Widgets.DrawBoxSolid(summary, new Color(0.11f, 0.12f, 0.13f, 0.92f));
            DrawSoftBorder(summary);
            DrawPawnPortrait(new Rect(summary.x + summary.width - 58f, summary.y + 7f, 48f, 48f), selected);
            Widgets.Label(new Rect(summary.x + 10f, summary.y + 7f, summary.width - 76f, 22f), "RR_SelectedPawnHeader".Translate(selected.LabelShortCap.Named("PAWN"), GroupLabelFor(selected, socialGroups).Named("GROUP")));
            GUI.color = Color.gray;
            Widgets.Label(new Rect(summary.x + 10f, summary.y + 33f, summary.width - 76f, 20f), "RR_SelectedPawnStats".Translate(climate.AverageTrust.ToString("0").Named("TRUST"), climate.TenseBonds.Named("TENSE")));
            GUI.color = Color.white;

            Rect connectionsRect = new Rect(inner.x, summary.yMax + 10f, inner.width, inner.yMax - summary.yMax - 10f);
            Rect view = new Rect(0f, 0f, connectionsRect.width - 16f, Mathf.Max(connectionsRect.height, profiles.Count * 106f + 76f));
            Widgets.BeginScrollView(connectionsRect, ref detailScroll, view);

            float y = 0f;
            foreach (BondProfile profile in profiles)
            {
                Pawn other = RimRelationsUtility.OtherPawn(profile, selected);
                // Profiles whose other pawn cannot be resolved are skipped and do not move y
                // forward, so the history box sits right under the last drawn row.
                if (other != null)
                {
                    Rect row = new Rect(0f, y, view.width, 96f);
                    DrawConnectionRow(row, selected, other, profile);
                    y += 106f;
                }
            }

            if (profiles.Count == 0)
            {
                Widgets.Label(new Rect(0f, 0f, view.width, 32f), "RR_NoActiveSocialBondsIndexed".Translate());
            }

            DrawRecentHistory(new Rect(0f, y + 4f, view.width, 70f), profiles);

            Widgets.EndScrollView();
        }

        /// <summary>
        /// One bond row: the other pawn's portrait on the left and the selected pawn's on the
        /// right, a primary bar in the middle, and a like chip and history line underneath. The
        /// tooltip combines the detailed values with the recent memory summary.
        /// </summary>
        private void DrawConnectionRow(Rect row, Pawn selected, Pawn other, BondProfile profile)
        {
            Widgets.DrawBoxSolid(row, new Color(0.1f, 0.11f, 0.12f, 0.92f));
            DrawSoftBorder(row);
            TooltipHandler.TipRegion(row, GetRelationTooltip(profile) + "\n" + "RR_HistoryLine".Translate(profile.RecentMemorySummary.CapitalizeFirst().Named("HISTORY")));

            float like = LiveOpinion(selected, other);
            float tension = GetTension(profile);

            DrawPawnPortrait(new Rect(row.x + 8f, row.y + 8f, 56f, 56f), other);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(new Rect(row.x + 4f, row.y + 65f, 62f, 22f), other.LabelShortCap);
            Text.Anchor = TextAnchor.UpperLeft;

            DrawPawnPortrait(new Rect(row.x + row.width - 64f, row.y + 8f, 56f, 56f), selected);
            Text.Anchor = TextAnchor.MiddleCenter;
            Widgets.Label(new Rect(row.x + row.width - 72f, row.y + 65f, 70f, 22f), selected.LabelShortCap);
            Text.Anchor = TextAnchor.UpperLeft;

            Rect content = new Rect(row.x + 76f, row.y + 9f, row.width - 152f, row.height - 18f);

            // Picks the primary bar. Rivalry of 25 or more with tension under 55 shows rivalry.
            // Otherwise tension of 30 or more shows tension. Otherwise trust is shown over
            // −30..60. For example, rivalry 30 with resentment 10 (tension 40) shows rivalry,
            // while rivalry 30 with resentment 30 (tension 60) shows tension.
            if (profile.Rivalry >= 25f && tension < 55f)
            {
                DrawPrimaryRelationMetric(content, "RR_PrimaryRivalry".Translate(other.LabelShortCap.Named("PAWN")), "RR_PrimaryRivalryValue".Translate(profile.Rivalry.ToString("0").Named("VALUE")), profile.Rivalry, 0f, 100f, TensionPalette(), new Color(0.85f, 0.72f, 0.36f));
            }
            else if (tension >= 30f)
            {
                DrawPrimaryRelationMetric(content, "RR_AngerLevel".Translate(), "RR_PrimaryHighRisk".Translate(tension.ToString("0").Named("VALUE")), tension, 0f, 100f, TensionPalette(), new Color(0.95f, 0.36f, 0.24f));
            }
            else
            {
                DrawPrimaryRelationMetric(content, "RR_TrustLevel".Translate(), "RR_TrustStatus".Translate(TrustLabel(profile.Trust).Named("LEVEL")), profile.Trust, -30f, 60f, TrustPalette(), TrustColor(profile.Trust));
            }

            Rect chips = new Rect(content.x, content.yMax - 22f, 92f, 20f);
            DrawRelationChip(chips, "RR_LikeChip".Translate(like.ToString("0").Named("LIKE")), like >= 0f ? new Color(0.22f, 0.5f, 0.36f) : new Color(0.56f, 0.24f, 0.2f), Color.white, profile);

            GUI.color = Color.gray;
            Widgets.Label(new Rect(chips.xMax + 8f, chips.y, content.width - 100f, 20f), "RR_HistoryLine".Translate(profile.RecentMemorySummary.CapitalizeFirst().Named("HISTORY")));
            GUI.color = Color.white;
        }

        /// <summary>
        /// The label takes 55% of the width, and the coloured status text takes the remaining 45%.
        /// A segmented bar is drawn 27 px below them.
        /// </summary>
        private void DrawPrimaryRelationMetric(Rect rect, string label, string status, float value, float min, float max, Color[] palette, Color statusColor)
        {
            Widgets.Label(new Rect(rect.x, rect.y, rect.width * 0.55f, 20f), label);
            GUI.color = statusColor;
            Widgets.Label(new Rect(rect.x + rect.width * 0.55f, rect.y, rect.width * 0.45f, 20f), status);
            GUI.color = Color.white;
            DrawSegmentedBar(new Rect(rect.x, rect.y + 27f, rect.width, 24f), value, min, max, palette);
        }

        /// <summary>
        /// Joins up to three profile summaries that are not the translated "None" text, using the
        /// translated separator. If none remain, it shows "None".
        /// </summary>
        private void DrawRecentHistory(Rect rect, List<BondProfile> profiles)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.1f, 0.11f, 0.12f, 0.72f));
            DrawSoftBorder(rect);
            Widgets.Label(new Rect(rect.x + 8f, rect.y + 6f, rect.width - 16f, 20f), "RR_RecentHistory".Translate());
            GUI.color = Color.gray;
            string summary = string.Join("RR_MemorySeparator".Translate(), profiles.Where(profile => profile.RecentMemorySummary != "RR_None".Translate().ToString()).Select(profile => profile.RecentMemorySummary).Take(3).ToArray());
            if (summary.NullOrEmpty())
            {
                summary = "RR_None".Translate();
            }
            Widgets.Label(new Rect(rect.x + 8f, rect.y + 30f, rect.width - 16f, 42f), summary);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Lights segment i only when i + 1 ≤ the normalized value × the segment count, so a partly
        /// reached segment stays dark. For example, the seven-colour trust palette over −30..60
        /// with trust 15 gives 0.5 × 7 = 3.5, and segments 0 to 2 light up. Values outside the
        /// range are clamped, and the palette length sets the segment count.
        /// </summary>
        private void DrawSegmentedBar(Rect rect, float value, float min, float max, Color[] palette)
        {
            Widgets.DrawBoxSolid(rect, Color.black);
            int segments = palette.Length;
            float normalized = Mathf.Clamp01(Mathf.InverseLerp(min, max, value)) * segments;
            float gap = 3f;
            float segmentWidth = (rect.width - (gap * (segments - 1))) / segments;

            for (int i = 0; i < segments; i++)
            {
                Rect segment = new Rect(rect.x + (i * (segmentWidth + gap)), rect.y + 2f, segmentWidth, rect.height - 4f);
                Color color = (i + 1) <= normalized ? palette[i] : new Color(0.18f, 0.18f, 0.18f);
                Widgets.DrawBoxSolid(segment, color);
                DrawSoftBorder(segment);
            }
        }

        /// <summary>
        /// Seven colours, one segmented-bar segment each. A new array is returned on each call.
        /// </summary>
        private Color[] TrustPalette()
        {
            return new[]
            {
                new Color(0.22f, 0.38f, 0.74f),
                new Color(0.18f, 0.48f, 0.78f),
                new Color(0.20f, 0.62f, 0.76f),
                new Color(0.26f, 0.66f, 0.66f),
                new Color(0.33f, 0.70f, 0.48f),
                new Color(0.43f, 0.74f, 0.34f),
                new Color(0.33f, 0.62f, 0.28f)
            };
        }

        /// <summary>
        /// Six colours, one segment each, used for the rivalry and tension bars.
        /// </summary>
        private Color[] TensionPalette()
        {
            return new[]
            {
                new Color(0.96f, 0.88f, 0.25f),
                new Color(0.94f, 0.72f, 0.22f),
                new Color(0.90f, 0.53f, 0.18f),
                new Color(0.82f, 0.32f, 0.18f),
                new Color(0.65f, 0.18f, 0.17f),
                new Color(0.48f, 0.12f, 0.13f)
            };
        }

        /// <summary>
        /// Trust of 35 or more gives green, 12 to 34 gives olive, and anything lower gives gray.
        /// </summary>
        private Color TrustColor(float trust)
        {
            if (trust >= 35) return new Color(0.45f, 0.85f, 0.45f);
            if (trust >= 12) return new Color(0.65f, 0.78f, 0.45f);
            return Color.gray;
        }

        /// <summary>
        /// Anger of 35 or more gives red, 15 to 34 gives orange, and anything lower gives gray.
        /// </summary>
        private Color AngerColor(float anger)
        {
            if (anger >= 35) return new Color(0.95f, 0.35f, 0.25f);
            if (anger >= 15) return new Color(0.95f, 0.65f, 0.28f);
            return Color.gray;
        }

        /// <summary>
        /// Trust bands: 45 or more is very high, 20 to 44 high, −10 or less low, and anything in
        /// between is mixed.
        /// </summary>
        private string TrustLabel(float trust)
        {
            if (trust >= 45) return "RR_VeryHigh".Translate().ToString();
            if (trust >= 20) return "RR_High".Translate().ToString();
            if (trust <= -10) return "RR_Low".Translate().ToString();
            return "RR_Mixed".Translate().ToString();
        }

        /// <summary>
        /// One 178 px column per pawn, placed every 190 px, in a horizontally scrolling view that
        /// is never narrower than the panel.
        /// </summary>
        private void DrawColumnLayout(Rect rect, List<Pawn> pawns)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);
            Rect view = new Rect(0f, 0f, Mathf.Max(inner.width - 16f, pawns.Count * 190f), inner.height - 16f);

            Widgets.BeginScrollView(inner, ref columnScroll, view);

            float x = 0f;
            foreach (Pawn pawn in pawns)
            {
                Rect column = new Rect(x, 0f, 178f, view.height);
                DrawPawnColumn(column, pawn);
                x += 190f;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Splits the pawn's active profiles into supportive ones (sorted by trust plus averaged
        /// opinion), tense ones (sorted by tension), and the rest (sorted by the size of the
        /// opinion plus trust), then stacks the three chip sections with 6 px gaps. The rest
        /// contains only profiles that are in neither of the first two lists.
        /// </summary>
        private void DrawPawnColumn(Rect column, Pawn pawn)
        {
            Widgets.DrawBoxSolid(column, new Color(0.1f, 0.11f, 0.12f, 0.72f));

            Rect header = new Rect(column.x + 8f, column.y + 8f, column.width - 16f, 32f);
            Widgets.ThingIcon(new Rect(header.x, header.y + 1f, 28f, 28f), pawn);
            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(header.x + 36f, header.y + 4f, header.width - 36f, 24f), pawn.LabelShortCap);

            RimRelationsComponent component = RimRelationsUtility.Component;
            List<BondProfile> activeProfiles = component == null ? new List<BondProfile>() : component.ActiveProfilesFor(pawn).ToList();
            List<BondProfile> supportive = activeProfiles
                .Where(profile => IsSupportiveBondForUi(profile, AverageLiveOpinion(profile)))
                .OrderByDescending(profile => profile.Trust + AverageLiveOpinion(profile))
                .ToList();
            List<BondProfile> tense = activeProfiles
                .Where(profile => IsTenseBondForUi(profile))
                .OrderByDescending(profile => GetTension(profile))
                .ToList();
            List<BondProfile> other = activeProfiles
                .Except(supportive)
                .Except(tense)
                .OrderByDescending(profile => Mathf.Abs(AverageLiveOpinion(profile)) + profile.Trust)
                .ToList();

            float y = column.y + 50f;
            y = DrawChipSection(column, pawn, y, "RR_StrongBonds".Translate(), supportive, new Color(0.28f, 0.67f, 0.48f), new Color(0.23f, 0.55f, 0.76f));
            y = DrawChipSection(column, pawn, y + 6f, "RR_TenseBonds".Translate().ToString(), tense, new Color(0.83f, 0.36f, 0.18f), new Color(0.62f, 0.25f, 0.20f));
            DrawChipSection(column, pawn, y + 6f, "RR_OtherBonds".Translate(), other, new Color(0.38f, 0.39f, 0.40f), new Color(0.30f, 0.31f, 0.32f));
        }

        /// <summary>
        /// Section heading followed by one 24 px chip per bond, placed every 28 px. The loop stops
        /// once the next chip would pass the column bottom. An empty list shows a single "None"
        /// chip. Chips use the secondary colour when tension is 30 or more. The return value is the
        /// y where the next section should begin.
        /// </summary>
        private float DrawChipSection(Rect column, Pawn pawn, float y, string label, List<BondProfile> profiles, Color primary, Color secondary)
        {
            Rect sectionLabel = new Rect(column.x + 12f, y, column.width - 24f, 20f);
            GUI.color = Color.gray;
            Widgets.Label(sectionLabel, label);
            GUI.color = Color.white;
            y += 22f;

            if (profiles.Count == 0)
            {
                Rect chip = new Rect(column.x + 12f, y, column.width - 24f, 22f);
                DrawRelationChip(chip, "RR_None".Translate().ToString(), new Color(0.18f, 0.18f, 0.18f), Color.gray, null);
                return y + 28f;
            }

            foreach (BondProfile profile in profiles)
            {
                Pawn other = RimRelationsUtility.OtherPawn(profile, pawn);
                if (other == null)
                {
                    continue;
                }

                float like = LiveOpinion(pawn, other);
                Color background = GetTension(profile) >= 30f ? secondary : primary;
                string text = "RR_RelationChip".Translate(other.LabelShortCap.Named("PAWN"), like.ToString("0").Named("LIKE"), profile.Trust.ToString("0").Named("TRUST"));
                Rect rect = new Rect(column.x + 12f, y, column.width - 24f, 24f);
                DrawRelationChip(rect, text, background, Color.white, profile);
                y += 28f;

                if (y > column.yMax - 28f)
                {
                    break;
                }
            }

            return y;
        }

        /// <summary>
        /// Draws a coloured chip with a border and text. The tooltip with the detailed values is
        /// added only when a profile is given, so the "None" chip has none.
        /// </summary>
        private void DrawRelationChip(Rect rect, string label, Color color, Color textColor, BondProfile profile)
        {
            Widgets.DrawBoxSolid(rect, color);
            DrawSoftBorder(rect);
            GUI.color = textColor;
            Widgets.Label(new Rect(rect.x + 7f, rect.y + 2f, rect.width - 14f, rect.height), label);
            GUI.color = Color.white;

            if (profile != null)
            {
                TooltipHandler.TipRegion(rect, GetRelationTooltip(profile) + "\n" + "RR_HistoryLine".Translate(profile.RecentMemorySummary.CapitalizeFirst().Named("HISTORY")));
            }
        }

        /// <summary>
        /// Summary strip that shows only the colonist count. The group list argument is not read.
        /// </summary>
        private void DrawTopSummary(Rect rect, List<Pawn> pawns, List<List<Pawn>> groups)
        {
            Widgets.DrawMenuSection(rect);
            DrawSummaryStat(new Rect(rect.x + 12f, rect.y + 9f, 170f, 24f), "RR_Colonists".Translate(), pawns.Count.ToString());
        }

        private void DrawSummaryStat(Rect rect, string label, string value)
        {
            GUI.color = Color.gray;
            Widgets.Label(new Rect(rect.x, rect.y, rect.width - 44f, rect.height), label);
            GUI.color = Color.white;
            Widgets.Label(new Rect(rect.x + rect.width - 38f, rect.y, 38f, rect.height), value);
        }

        /// <summary>
        /// Applies any pending request, then looks up the stored id. If no pawn matches, including
        /// when the requested pawn is not in the list, the first pawn is chosen and its id stored.
        /// The list must be non-empty, which DoWindowContents checks before calling.
        /// </summary>
        private Pawn ResolveSelectedPawn(List<Pawn> pawns)
        {
            if (RequestedPawnId >= 0)
            {
                selectedPawnId = RequestedPawnId;
                RequestedPawnId = -1;
            }

            Pawn selected = pawns.FirstOrDefault(pawn => pawn.thingIDNumber == selectedPawnId);
            if (selected == null)
            {
                selected = pawns[0];
                selectedPawnId = selected.thingIDNumber;
            }

            return selected;
        }

        private void DrawHeader(Rect rect, List<Pawn> pawns)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(rect.x, rect.y, 240f, rect.height), "RR_RimRelations".Translate());
            Text.Font = GameFont.Small;

            CountBonds(pawns, out int supportiveBonds, out int tenseBonds);
            Widgets.Label(new Rect(rect.x + 250f, rect.y + 6f, rect.width - 250f, 28f), "RR_HeaderCounts".Translate(pawns.Count.Named("COUNT"), supportiveBonds.Named("SUPPORTIVE"), tenseBonds.Named("TENSE")));
        }

        /// <summary>
        /// Counts each bond once, even though both of its pawns list it, by remembering the key
        /// "firstId:secondId". Profiles without a key are skipped. A bond is tested for supportive
        /// and tense separately, so the two counters can both include it.
        /// </summary>
        private void CountBonds(List<Pawn> pawns, out int supportive, out int tense)
        {
            supportive = 0;
            tense = 0;
            RimRelationsComponent component = RimRelationsUtility.Component;
            if (component == null) return;

            HashSet<string> seen = new HashSet<string>();
            foreach (Pawn pawn in pawns)
            {
                foreach (BondProfile profile in component.ActiveProfilesFor(pawn))
                {
                    if (profile.Key == null) continue;
                    string key = profile.Key.FirstPawnId + ":" + profile.Key.SecondPawnId;
                    if (!seen.Add(key)) continue;
                    float like = AverageLiveOpinion(profile);
                    if (IsSupportiveBondForUi(profile, like))
                    {
                        supportive++;
                    }
                    if (IsTenseBondForUi(profile))
                    {
                        tense++;
                    }
                }
            }
        }

        /// <summary>
        /// Classic pawn list: 40 px rows placed every 44 px, a selection highlight, a click to
        /// select, an icon, the name, and a gray line with the pawn's climate label and profile
        /// count. Without a component, a default report is used.
        /// </summary>
        private void DrawPawnList(Rect rect, List<Pawn> pawns, Pawn selected)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);
            Rect view = new Rect(0f, 0f, inner.width - 16f, pawns.Count * 44f);

            Widgets.BeginScrollView(inner, ref pawnScroll, view);

            float y = 0f;
            foreach (Pawn pawn in pawns)
            {
                Rect row = new Rect(0f, y, view.width, 40f);
                if (pawn == selected)
                {
                    Widgets.DrawHighlightSelected(row);
                }
                else
                {
                    Widgets.DrawHighlightIfMouseover(row);
                }

                if (Widgets.ButtonInvisible(row))
                {
                    selectedPawnId = pawn.thingIDNumber;
                }

                RimRelationsComponent component = RimRelationsUtility.Component;
                SocialClimateReport climate = component == null ? new SocialClimateReport() : component.ClimateFor(pawn);

                Widgets.ThingIcon(new Rect(row.x + 6f, row.y + 6f, 28f, 28f), pawn);
                Text.Font = GameFont.Small;
                Widgets.Label(new Rect(row.x + 40f, row.y + 4f, row.width - 46f, 20f), pawn.LabelShortCap);
                GUI.color = Color.gray;
                Widgets.Label(new Rect(row.x + 40f, row.y + 22f, row.width - 46f, 18f), "RR_PawnListSubline".Translate(climate.Label.Named("CLIMATE"), climate.ProfileCount.Named("COUNT")));
                GUI.color = Color.white;

                y += 44f;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Rows are 38 px tall and placed every 42 px until they would reach within 24 px of the
        /// panel bottom. A group of one or fewer is titled Solo. Others are numbered by list
        /// position plus one, so solo entries still use up numbers. For example, [[A], [B, C]]
        /// shows Solo and then Group 2. Up to four names are listed, with an ellipsis after more.
        /// </summary>
        private void DrawSocialGroups(Rect rect, Pawn selected, List<List<Pawn>> groups)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 22f), "RR_SocialGroups".Translate());

            if (groups == null)
            {
                return;
            }

            float y = inner.y + 28f;
            for (int index = 0; index < groups.Count && y < inner.yMax - 24f; index++)
            {
                List<Pawn> group = groups[index];
                bool containsSelected = selected != null && group.Any(pawn => pawn == selected);

                Rect row = new Rect(inner.x, y, inner.width, 38f);
                if (containsSelected)
                {
                    Widgets.DrawHighlightSelected(row);
                }
                else
                {
                    Widgets.DrawHighlightIfMouseover(row);
                }

                string title = group.Count <= 1 ? "RR_Solo".Translate().ToString() : "RR_GroupNumber".Translate((index + 1).Named("NUMBER")).ToString();
                string names = string.Join("RR_ListSeparator".Translate(), group.Select(pawn => pawn.LabelShortCap.ToString()).Take(4).ToArray());
                if (group.Count > 4)
                {
                    names += "RR_Ellipsis".Translate();
                }

                Widgets.Label(new Rect(row.x + 6f, row.y + 2f, row.width - 12f, 18f), "RR_GroupTitleWithCount".Translate(title.Named("TITLE"), group.Count.Named("COUNT")));
                GUI.color = Color.gray;
                Widgets.Label(new Rect(row.x + 6f, row.y + 19f, row.width - 12f, 18f), names);
                GUI.color = Color.white;
                y += 42f;
            }
        }

        /// <summary>
        /// Scrolling group list. All single-member groups are merged into one alphabetical Solo
        /// section, and multi-member groups follow, numbered from 1 among themselves only, with
        /// their members sorted by name. The view height allows 24 px per heading, 20 px per member
        /// and an 8 px gap per group.
        /// </summary>
        private void DrawSocialGroupsClean(Rect rect, Pawn selected, List<List<Pawn>> groups)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(8f);

            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 22f), "RR_SocialGroups".Translate());

            if (groups == null || groups.Count == 0)
            {
                return;
            }

            Rect viewport = new Rect(inner.x, inner.y + 28f, inner.width, inner.height - 28f);
            float viewHeight = Mathf.Max(viewport.height, groups.Sum(group => 24f + (group.Count * 20f) + 8f));
            Rect view = new Rect(0f, 0f, viewport.width - 16f, viewHeight);
            Widgets.BeginScrollView(viewport, ref groupScroll, view);

            float y = 0f;
            List<Pawn> solo = groups.Where(group => group.Count == 1).Select(group => group[0]).OrderBy(pawn => pawn.LabelShortCap).ToList();
            if (solo.Count > 0)
            {
                Widgets.Label(new Rect(0f, y, view.width, 22f), "RR_Solo".Translate());
                y += 22f;

                foreach (Pawn pawn in solo)
                {
                    Rect itemRect = new Rect(6f, y, view.width - 6f, 20f);
                    if (pawn == selected) Widgets.DrawHighlightSelected(itemRect);
                    GUI.color = Color.gray;
                    Widgets.Label(itemRect, "- " + pawn.LabelShortCap);
                    GUI.color = Color.white;
                    y += 20f;
                }
                y += 8f;
            }

            int groupNumber = 1;
            foreach (List<Pawn> group in groups.Where(group => group.Count > 1))
            {
                Widgets.Label(new Rect(0f, y, view.width, 22f), "RR_GroupNumber".Translate(groupNumber.Named("NUMBER")));
                y += 22f;

                foreach (Pawn pawn in group.OrderBy(pawn => pawn.LabelShortCap))
                {
                    Rect itemRect = new Rect(6f, y, view.width - 6f, 20f);
                    if (pawn == selected) Widgets.DrawHighlightSelected(itemRect);
                    GUI.color = Color.gray;
                    Widgets.Label(itemRect, "- " + pawn.LabelShortCap);
                    GUI.color = Color.white;
                    y += 20f;
                }
                y += 8f;
                groupNumber++;
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Shows the pawn's name, a six-cell summary box, then compact bond cards sorted by
        /// resentment plus admiration plus rivalry, highest first. Cards are 104 px tall and placed
        /// every 112 px. A profile with no resolvable other pawn is skipped.
        /// </summary>
        private void DrawDetailsClean(Rect rect, Pawn pawn, List<List<Pawn>> groups)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(12f);

            RimRelationsComponent component = RimRelationsUtility.Component;
            if (component == null)
            {
                Widgets.Label(inner, "RR_NoRelationshipDataAvailable".Translate());
                return;
            }

            SocialClimateReport climate = component.ClimateFor(pawn);

            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(inner.x, inner.y, inner.width, 32f), pawn.LabelShortCap);
            Text.Font = GameFont.Small;

            Rect summary = new Rect(inner.x, inner.y + 42f, inner.width, 76f);
            DrawPawnSummaryBox(summary, pawn, climate, groups);

            List<BondProfile> profiles = component.ActiveProfilesFor(pawn).OrderByDescending(profile => profile.HiddenResentment + profile.SecretAdmiration + profile.Rivalry).ToList();

            Rect cardsRect = new Rect(inner.x, summary.yMax + 12f, inner.width, inner.yMax - summary.yMax - 12f);
            Rect view = new Rect(0f, 0f, cardsRect.width - 16f, Mathf.Max(cardsRect.height, profiles.Count * 112f));

            Widgets.BeginScrollView(cardsRect, ref detailScroll, view);

            float y = 0f;
            foreach (BondProfile profile in profiles)
            {
                Pawn other = RimRelationsUtility.OtherPawn(profile, pawn);
                if (other == null) continue;

                Rect row = new Rect(0f, y, view.width, 104f);
                DrawRelationCardCompact(row, pawn, other, profile);
                y += 112f;
            }

            if (profiles.Count == 0)
            {
                Widgets.Label(new Rect(0f, 0f, view.width, 32f), "RR_NoActiveSocialBondsIndexed".Translate());
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Three columns by two rows of label and value cells: group, climate, supportive bonds,
        /// tense bonds, average trust and average rivalry.
        /// </summary>
        private void DrawPawnSummaryBox(Rect rect, Pawn pawn, SocialClimateReport climate, List<List<Pawn>> groups)
        {
            Widgets.DrawBoxSolid(rect, new Color(0.12f, 0.13f, 0.14f, 0.55f));
            Widgets.DrawBox(rect, 1);

            float cellWidth = rect.width / 3f;
            DrawInfoCell(new Rect(rect.x + 12f, rect.y + 10f, cellWidth - 18f, 24f), "RR_Group".Translate().ToString(), GroupLabelFor(pawn, groups));
            DrawInfoCell(new Rect(rect.x + cellWidth + 12f, rect.y + 10f, cellWidth - 18f, 24f), "RR_Climate".Translate().ToString(), climate.Label);
            DrawInfoCell(new Rect(rect.x + (cellWidth * 2f) + 12f, rect.y + 10f, cellWidth - 18f, 24f), "RR_Supportive".Translate().ToString(), climate.SupportiveBonds.ToString());

            DrawInfoCell(new Rect(rect.x + 12f, rect.y + 42f, cellWidth - 18f, 24f), "RR_Tense".Translate().ToString(), climate.TenseBonds.ToString());
            DrawInfoCell(new Rect(rect.x + cellWidth + 12f, rect.y + 42f, cellWidth - 18f, 24f), "RR_AverageTrust".Translate().ToString(), climate.AverageTrust.ToString("0"));
            DrawInfoCell(new Rect(rect.x + (cellWidth * 2f) + 12f, rect.y + 42f, cellWidth - 18f, 24f), "RR_AverageRivalry".Translate().ToString(), climate.AverageRivalry.ToString("0"));
        }

        private void DrawInfoCell(Rect rect, string label, string value)
        {
            GUI.color = Color.gray;
            Widgets.Label(new Rect(rect.x, rect.y, rect.width * 0.62f, rect.height), label);
            GUI.color = Color.white;
            Widgets.Label(new Rect(rect.x + rect.width * 0.62f, rect.y, rect.width * 0.38f, rect.height), value);
        }

        /// <summary>
        /// The card title pairs the other pawn with GetBondLabel's verdict. Below it come the
        /// history line, three small stats sharing the width left after a 260 px tag area, and the
        /// tags at the right.
        /// </summary>
        private void DrawRelationCardCompact(Rect card, Pawn pawn, Pawn other, BondProfile profile)
        {
            Widgets.DrawBoxSolid(card, new Color(0.12f, 0.13f, 0.14f, 0.55f));
            Widgets.DrawBox(card, 1);
            TooltipHandler.TipRegion(card, GetRelationTooltip(profile));

            float like = LiveOpinion(pawn, other);
            Widgets.Label(new Rect(card.x + 10f, card.y + 6f, card.width - 20f, 22f), "RR_BondCardTitle".Translate(other.LabelShortCap.Named("PAWN"), GetBondLabel(profile, like).Named("BOND")));
            GUI.color = Color.gray;
            Widgets.Label(new Rect(card.x + 10f, card.y + 30f, card.width - 20f, 24f), "RR_HistoryLine".Translate(profile.RecentMemorySummary.CapitalizeFirst().Named("HISTORY")));
            GUI.color = Color.white;

            float left = card.x + 10f;
            float wideWidth = card.width - 260f;
            float gap = 14f;
            // Three stats with two 14 px gaps share wideWidth. A 700 px card gives 440 px, so each
            // stat is 137.3 px wide.
            float smallWidth = (wideWidth - gap * 2f) / 3f;

            DrawSmallStat(new Rect(left, card.y + 64f, smallWidth, 28f), "RR_Like".Translate().ToString(), like, -100f, 100f);
            DrawSmallStat(new Rect(left + smallWidth + gap, card.y + 64f, smallWidth, 28f), "RR_Trust".Translate().ToString(), profile.Trust, -80f, 80f);
            DrawSmallStat(new Rect(left + (smallWidth + gap) * 2f, card.y + 64f, smallWidth, 28f), "RR_Tension".Translate().ToString(), GetTension(profile), 0f, 100f);

            DrawRelationTags(new Rect(card.x + card.width - 230f, card.y + 64f, 220f, 28f), profile);
        }

        /// <summary>
        /// The label line shows the rounded value. The thin bar fills only for positive values, as
        /// value/max clamped to 1, so a negative like leaves it empty and like 50 of 100 fills
        /// half.
        /// </summary>
        private void DrawSmallStat(Rect rect, string label, float value, float min, float max)
        {
            Widgets.Label(new Rect(rect.x, rect.y, rect.width, 18f), "RR_MetricValue".Translate(label.Named("LABEL"), value.ToString("0").Named("VALUE")));
            Rect bar = new Rect(rect.x, rect.y + 21f, rect.width, 6f);
            Widgets.DrawBoxSolid(bar, Color.black);
            float fillRatio = value <= 0f ? 0f : Mathf.InverseLerp(0f, max, value);
            Widgets.DrawBoxSolid(new Rect(bar.x + 1f, bar.y + 1f, Mathf.Max(0f, (bar.width - 2f) * fillRatio), bar.height - 2f), new Color(0.25f, 0.8f, 0.85f));
            Widgets.DrawBox(bar, 1);
        }

        /// <summary>
        /// Up to three tags for protection, admiration and respect, each at 10 or more. Each tag
        /// gets only the width left after the previous tags.
        /// </summary>
        private void DrawRelationTags(Rect rect, BondProfile profile)
        {
            float x = rect.x;

            if (profile.Protection >= 10f)
            {
                x = DrawTag(new Rect(x, rect.y, rect.width - (x - rect.x), rect.height), "RR_Protective".Translate().ToString());
            }

            if (profile.SecretAdmiration >= 10f)
            {
                x = DrawTag(new Rect(x, rect.y, rect.width - (x - rect.x), rect.height), "RR_Admired".Translate().ToString());
            }

            if (profile.ProfessionalRespect >= 10f)
            {
                DrawTag(new Rect(x, rect.y, rect.width - (x - rect.x), rect.height), "RR_Respected".Translate().ToString());
            }
        }

        /// <summary>
        /// The width is 7 px per character plus 16, at least 58 and capped at the room left. With
        /// no room left, nothing is drawn and x stays where it was.
        /// </summary>
        private float DrawTag(Rect rect, string label)
        {
            float width = Mathf.Min(rect.width, Mathf.Max(58f, label.Length * 7f + 16f));
            if (width <= 0f)
            {
                return rect.x;
            }

            Rect tag = new Rect(rect.x, rect.y, width, 22f);
            Widgets.DrawBoxSolid(tag, new Color(0.18f, 0.2f, 0.2f, 0.9f));
            DrawSoftBorder(tag);
            Widgets.Label(new Rect(tag.x + 6f, tag.y + 2f, tag.width - 12f, 18f), label);

            return tag.xMax + 6f;
        }

        /// <summary>
        /// Tension is rivalry plus hidden resentment, clamped to 0..100. Rivalry 70 with resentment
        /// 45 gives 100.
        /// </summary>
        private float GetTension(BondProfile profile)
        {
            return Mathf.Clamp(profile.Rivalry + profile.HiddenResentment, 0f, 100f);
        }

        /// <summary>
        /// Supportive is checked before tense. Anything that is neither is labelled unsettled.
        /// </summary>
        private string GetBondLabel(BondProfile profile, float like)
        {
            if (IsSupportiveBondForUi(profile, like)) return "RR_SupportiveBond".Translate().ToString();
            if (IsTenseBondForUi(profile)) return "RR_TenseBond".Translate().ToString();
            return "RR_UnsettledBond".Translate().ToString();
        }

        /// <summary>
        /// Supportive means like of 30 or more, trust of 20 or more and tension under 25. Like 35,
        /// trust 25 and tension 20 qualifies, and raising tension to 25 removes it.
        /// </summary>
        private bool IsSupportiveBondForUi(BondProfile profile, float like)
        {
            return profile != null && like >= 30f && profile.Trust >= 20f && GetTension(profile) < 25f;
        }

        /// <summary>
        /// Tense if tension is 30 or more, or hidden resentment alone is 25 or more, or rivalry
        /// alone is 25 or more.
        /// </summary>
        private bool IsTenseBondForUi(BondProfile profile)
        {
            return profile != null && (
                GetTension(profile) >= 30f ||
                profile.HiddenResentment >= 25f ||
                profile.Rivalry >= 25f);
        }

        /// <summary>
        /// Resolves both pawns of the profile key among spawned colonists and averages their mutual
        /// opinion. A missing key or a pawn that is not spawned gives 0, because LiveOpinion
        /// returns 0 for a null pawn. Each lookup scans the full colonist list.
        /// </summary>
        private float AverageLiveOpinion(BondProfile profile)
        {
            if (profile == null) return 0f;
            Pawn first = PawnById(profile.Key == null ? -1 : profile.Key.FirstPawnId);
            Pawn second = PawnById(profile.Key == null ? -1 : profile.Key.SecondPawnId);
            return LiveOpinion(first, second);
        }

        private Pawn PawnById(int thingId)
        {
            return RimRelationsUtility.AllSpawnedColonists().FirstOrDefault(pawn => pawn.thingIDNumber == thingId);
        }

        /// <summary>
        /// Tooltip with respect, admiration, protection, rivalry and resentment, each rounded to a
        /// whole number.
        /// </summary>
        private string GetRelationTooltip(BondProfile profile)
        {
            return "RR_DetailedRelationValues".Translate(profile.ProfessionalRespect.ToString("0").Named("RESPECT"), profile.SecretAdmiration.ToString("0").Named("ADMIRE"), profile.Protection.ToString("0").Named("PROTECTION"), profile.Rivalry.ToString("0").Named("RIVALRY"), profile.HiddenResentment.ToString("0").Named("ANGER"));
        }

        /// <summary>
        /// Classic bond cards for one pawn, sorted by resentment plus admiration plus rivalry,
        /// highest first. Cards are 144 px tall and placed every 154 px. Each card has a title with
        /// the profile's summary label, four metrics on the first row, three on the second, and the
        /// history line at the bottom.
        /// </summary>
        private void DrawDetails(Rect rect, Pawn pawn, List<List<Pawn>> groups)
        {
            Widgets.DrawMenuSection(rect);
            Rect inner = rect.ContractedBy(12f);

            RimRelationsComponent component = RimRelationsUtility.Component;
            if (component == null)
            {
                Widgets.Label(inner, "RR_NoRelationshipDataAvailable".Translate());
                return;
            }

            List<BondProfile> profiles = component.ActiveProfilesFor(pawn).OrderByDescending(profile => profile.HiddenResentment + profile.SecretAdmiration + profile.Rivalry).ToList();
            SocialClimateReport climate = component.ClimateFor(pawn);

            Rect profileHeader = new Rect(inner.x, inner.y, inner.width, 74f);
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(profileHeader.x, profileHeader.y, profileHeader.width, 30f), pawn.LabelShortCap);
            Text.Font = GameFont.Small;
            Widgets.Label(new Rect(profileHeader.x, profileHeader.y + 32f, profileHeader.width, 22f), "RR_DetailClimateLine".Translate(climate.Label.Named("CLIMATE"), climate.SupportiveBonds.Named("SUPPORTIVE"), climate.TenseBonds.Named("TENSE")));
            Widgets.Label(new Rect(profileHeader.x, profileHeader.y + 54f, profileHeader.width, 22f), "RR_DetailAveragesLine".Translate(climate.AverageTrust.ToString("0").Named("TRUST"), climate.AverageRivalry.ToString("0").Named("RIVAL"), GroupLabelFor(pawn, groups).Named("GROUP")));

            Rect listRect = new Rect(inner.x, inner.y + 84f, inner.width, inner.height - 84f);
            Rect view = new Rect(0f, 0f, listRect.width - 16f, Mathf.Max(listRect.height, profiles.Count * 154f));

            Widgets.BeginScrollView(listRect, ref detailScroll, view);

            float y = 0f;
            foreach (BondProfile profile in profiles)
            {
                Pawn other = RimRelationsUtility.OtherPawn(profile, pawn);
                if (other == null) continue;

                Rect card = new Rect(0f, y, view.width, 144f);
                Widgets.DrawBoxSolid(card, new Color(0.12f, 0.13f, 0.14f, 0.55f));
                Widgets.DrawBox(card, 1);

                Text.Font = GameFont.Small;
                Widgets.Label(new Rect(card.x + 10f, card.y + 8f, card.width - 20f, 22f), "RR_BondCardTitle".Translate(other.LabelShortCap.Named("PAWN"), profile.SummaryLabel.Named("BOND")));

                float innerX = card.x + 10f;
                float innerWidth = card.width - 20f;
                float innerGap = 12f;
                // The top row fits four metrics between three gaps and the bottom row fits three
                // between two. A 600 px inner width gives 141 px and 192 px cells.
                float metricWidth = (innerWidth - innerGap * 3f) / 4f;
                float smallWidth = (innerWidth - innerGap * 2f) / 3f;

                DrawMetric(new Rect(innerX, card.y + 34f, metricWidth, 30f), "RR_Like".Translate().ToString(), LiveOpinion(pawn, other), -100f, 100f);
                DrawMetric(new Rect(innerX + metricWidth + innerGap, card.y + 34f, metricWidth, 30f), "RR_Respect".Translate().ToString(), profile.ProfessionalRespect, 0f, 80f);
                DrawMetric(new Rect(innerX + (metricWidth + innerGap) * 2f, card.y + 34f, metricWidth, 30f), "RR_Trust".Translate().ToString(), profile.Trust, -80f, 80f);
                DrawMetric(new Rect(innerX + (metricWidth + innerGap) * 3f, card.y + 34f, metricWidth, 30f), "RR_Rival".Translate().ToString(), profile.Rivalry, 0f, 80f);

                DrawMetric(new Rect(innerX, card.y + 70f, smallWidth, 30f), "RR_Anger".Translate().ToString(), profile.HiddenResentment, 0f, 100f);
                DrawMetric(new Rect(innerX + smallWidth + innerGap, card.y + 70f, smallWidth, 30f), "RR_Admire".Translate().ToString(), profile.SecretAdmiration, 0f, 100f);
                DrawMetric(new Rect(innerX + (smallWidth + innerGap) * 2f, card.y + 70f, smallWidth, 30f), "RR_Protection".Translate().ToString(), profile.Protection, 0f, 100f);

                GUI.color = Color.gray;
                Widgets.Label(new Rect(card.x + 10f, card.y + 124f, card.width - 20f, 18f), "RR_HistoryLine".Translate(profile.RecentMemorySummary.Named("HISTORY")));
                GUI.color = Color.white;

                y += 154f;
            }

            if (profiles.Count == 0)
            {
                Widgets.Label(new Rect(0f, 0f, view.width, 32f), "RR_NoActiveSocialBondsIndexed".Translate());
            }

            Widgets.EndScrollView();
        }

        /// <summary>
        /// Vanilla fillable bar under a label and value line. As in DrawSmallStat, only positive
        /// values fill, as value/max clamped to 1.
        /// </summary>
        private void DrawMetric(Rect rect, string label, float value, float min, float max)
        {
            float fillRatio = value <= 0f ? 0f : Mathf.InverseLerp(0f, max, value);
            Widgets.Label(new Rect(rect.x, rect.y, rect.width, 18f), "RR_MetricValue".Translate(label.Named("LABEL"), value.ToString("0").Named("VALUE")));
            Rect bar = new Rect(rect.x, rect.y + 18f, rect.width, 14f);
            Widgets.FillableBar(bar, fillRatio);
            Widgets.DrawBox(bar, 1);
        }

        /// <summary>
        /// Returns the mean of both pawns' opinions of each other, for example 30 and −10 give 10.
        /// It returns 0 when either pawn or its relations tracker is null. The utility's
        /// suppression flag is raised around the two OpinionOf calls and cleared in finally, so an
        /// exception cannot leave it set.
        /// </summary>
        private float LiveOpinion(Pawn pawn, Pawn other)
        {
            if (pawn == null || other == null || pawn.relations == null || other.relations == null)
            {
                return 0f;
            }

            RimRelationsUtility.SuppressVanillaOpinionBlend = true;
            try
            {
                return (pawn.relations.OpinionOf(other) + other.relations.OpinionOf(pawn)) * 0.5f;
            }
            finally
            {
                RimRelationsUtility.SuppressVanillaOpinionBlend = false;
            }
        }

        /// <summary>
        /// Finds the first group containing the pawn. A multi-member group is named by its list
        /// index plus one, and a single-member group, an unlisted pawn or a null group list gives
        /// Solo.
        /// </summary>
        private string GroupLabelFor(Pawn pawn, List<List<Pawn>> groups)
        {
            if (groups == null)
            {
                return "RR_Solo".Translate().ToString();
            }

            for (int index = 0; index < groups.Count; index++)
            {
                if (groups[index].Any(member => member == pawn))
                {
                    return groups[index].Count > 1 ? "RR_GroupNumber".Translate((index + 1).Named("NUMBER")).ToString() : "RR_Solo".Translate().ToString();
                }
            }

            return "RR_Solo".Translate().ToString();
        }
    }
}
