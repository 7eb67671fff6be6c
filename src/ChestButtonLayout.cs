/*
 * Keeps a shared toolbar, read from a static field of another UI type, from covering the chest
 * controls of an instance reached by reflection. The constructor resolves and checks every field
 * once and throws if one is missing or of the wrong kind. Tick is meant to run repeatedly: it
 * reads the current objects, measures their bounds in the toolbar parent's local space, and moves
 * the toolbar only while its original spot overlaps a visible control. The fields
 * originalPosition, appliedPosition and adjusted let Restore put the toolbar back only when
 * nothing else has moved it since.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimCraftingCompatibility
{
    // Moves the shared chest toolbar aside only while it overlaps the visible
    // chest controls, and puts it back at its original place afterwards.
    internal sealed class ChestButtonLayout
    {
        private const float Gap = 8.0f;
        private readonly object viking;
        private readonly FieldInfo groupField, toolbarField, sortField;
        private readonly FieldInfo[] controlFields;
        private RectTransform tracked;
        /// <summary>
        /// originalPosition is the toolbar's position before any shift; appliedPosition is the last
        /// position Tick left it at, used to detect moves made elsewhere.
        /// </summary>
        private Vector2 originalPosition, appliedPosition;
        private bool adjusted;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so measuring a control allocates no new array.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];

        internal ChestButtonLayout(object vikingInstance, Type workerChestUi)
        {
            viking = vikingInstance;
            Type vikingType = viking.GetType();
            groupField = RequireField(vikingType, "chestControls", typeof(GameObject), false);
            toolbarField = RequireField(workerChestUi, "toolbar", typeof(GameObject), true);
            sortField = RequireField(vikingType, "sortButton", typeof(Component), false);
            List<FieldInfo> fields = new List<FieldInfo>();
            // sortButton is listed here as well, so it also counts as an obstacle, not only as the
            // row anchor.
            string[] names = { "depositButton", "craftButton", "buildButton", "sortButton",
                               "priorityDown", "priorityUp", "priorityLabel" };
            foreach (string name in names)
                fields.Add(RequireField(vikingType, name, typeof(Component), false));
            controlFields = fields.ToArray();
        }

        private static FieldInfo RequireField(Type type, string name, Type expected, bool isStatic)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic |
                                 (isStatic ? BindingFlags.Static : BindingFlags.Instance);
            FieldInfo field = type.GetField(name, flags);
            // Rejects a field that is absent, has the wrong static-ness, or whose declared type
            // cannot hold the expected type; for example, a field declared as Transform fails the
            // GameObject check.
            if (field == null || field.IsStatic != isStatic || !expected.IsAssignableFrom(field.FieldType))
                throw new InvalidOperationException("Chest UI field changed: " + type.FullName + "." + name);
            return field;
        }

        internal void Tick()
        {
            GameObject root = toolbarField.GetValue(null) as GameObject;
            GameObject group = groupField.GetValue(viking) as GameObject;
            RectTransform toolbar = root != null ? root.transform as RectTransform : null;
            // When a different toolbar object appears, the old one is restored first so its
            // original position is not lost, and only then does tracking switch.
            if (toolbar != tracked) { Restore(); tracked = toolbar; }
            if (toolbar == null || group == null || !root.activeInHierarchy || !group.activeInHierarchy)
                { Restore(); return; }
            RectTransform parent = toolbar.parent as RectTransform;
            // All bounds are compared in the parent's local space, so the controls group must
            // share the toolbar's parent.
            if (parent == null || group.transform.parent != parent) { Restore(); return; }
            Component sort = sortField.GetValue(viking) as Component;
            if (sort == null || !sort.gameObject.activeInHierarchy) { Restore(); return; }
            // A position that differs from the one last applied means something else moved the
            // toolbar; that position then becomes the new original.
            if (adjusted && !Near(toolbar.anchoredPosition, appliedPosition)) adjusted = false;
            if (!adjusted) originalPosition = toolbar.anchoredPosition;
            Rect candidate = Bounds(toolbar, parent);
            // The candidate is measured where the toolbar sits now, and shifting it by reset tests
            // overlap at the original spot, so a toolbar already moved aside returns once that
            // spot is clear.
            Vector2 reset = originalPosition - toolbar.anchoredPosition;
            Rect movedCandidate = Shift(candidate, reset);
            // Only visible controls should force the toolbar into another slot.
            List<Rect> controls = new List<Rect>();
            foreach (FieldInfo field in controlFields)
            {
                Component control = field.GetValue(viking) as Component;
                if (control == null || !control.gameObject.activeInHierarchy) continue;
                RectTransform rect = control.transform as RectTransform;
                if (rect == null) throw new InvalidOperationException("A chest control is no longer a RectTransform.");
                controls.Add(Bounds(rect, parent));
            }
            if (!IntersectsAny(movedCandidate, controls))
            {
                Restore();
                return;
            }
            RectTransform sortRect = sort.transform as RectTransform;
            if (sortRect == null) throw new InvalidOperationException("Chest sort button has no RectTransform.");
            Rect sortBounds = Bounds(sortRect, parent);
            Rect destination = ChooseBounds(parent.rect, movedCandidate, sortBounds, controls);
            // Moves by the offset between the destination and the current bounds, matching left
            // and top edges; for example, candidate xMin 10, yMax 50 and destination xMin 200,
            // yMax 40 add (190, -10).
            Vector2 position = toolbar.anchoredPosition +
                new Vector2(destination.xMin - candidate.xMin, destination.yMax - candidate.yMax);
            if (!Near(toolbar.anchoredPosition, position)) toolbar.anchoredPosition = position;
            appliedPosition = toolbar.anchoredPosition;
            adjusted = true;
        }

        internal static Rect ChooseBounds(Rect parent, Rect toolbar, Rect sort, IList<Rect> controls)
        {
            // Prefer the right edge of the parent on the sort button's row,
            // otherwise place the toolbar beneath all visible controls.
            Rect right = new Rect(parent.xMax - Gap - toolbar.width,
                                  sort.yMax - toolbar.height,
                                  toolbar.width, toolbar.height);
            // Example: parent xMax 400 and toolbar width 100 give right.xMin 292, which is
            // accepted only if sort.xMax is at most 284 and no control overlaps the slot.
            if (right.xMin >= sort.xMax + Gap && right.xMin >= parent.xMin &&
                !IntersectsAny(right, controls)) return right;
            float lowest = sort.yMin;
            // In the y-up local space, lowest is the bottom edge of the lowest control; the
            // fallback keeps the toolbar's x and stacks it Gap below that edge, without checking
            // the parent's bounds.
            foreach (Rect control in controls) lowest = Math.Min(lowest, control.yMin);
            return new Rect(toolbar.xMin, lowest - Gap - toolbar.height,
                            toolbar.width, toolbar.height);
        }

        private Rect Bounds(RectTransform rect, Transform parent)
        {
            // Mapping the world corners into the parent's space accounts for rotation and scale;
            // the result is the axis-aligned box around the four corners.
            rect.GetWorldCorners(corners);
            float xMin = float.PositiveInfinity, yMin = float.PositiveInfinity;
            float xMax = float.NegativeInfinity, yMax = float.NegativeInfinity;
            foreach (Vector3 world in corners)
            {
                Vector3 local = parent.InverseTransformPoint(world);
                xMin = Math.Min(xMin, local.x); xMax = Math.Max(xMax, local.x);
                yMin = Math.Min(yMin, local.y); yMax = Math.Max(yMax, local.y);
            }
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        private static Rect Shift(Rect rect, Vector2 delta)
        {
            return new Rect(rect.xMin + delta.x, rect.yMin + delta.y, rect.width, rect.height);
        }

        private static bool IntersectsAny(Rect rect, IList<Rect> controls)
        {
            foreach (Rect control in controls)
                if (rect.xMin < control.xMax && rect.xMax > control.xMin &&
                    rect.yMin < control.yMax && rect.yMax > control.yMin) return true;
            return false;
        }

        private static bool Near(Vector2 a, Vector2 b)
        {
            return Math.Abs(a.x - b.x) < 0.01f && Math.Abs(a.y - b.y) < 0.01f;
        }

        internal void Restore()
        {
            // Writes back only while the toolbar still sits at the applied position, so a move
            // made elsewhere is kept; adjusted is cleared in either case.
            if (adjusted && tracked != null && Near(tracked.anchoredPosition, appliedPosition))
                tracked.anchoredPosition = originalPosition;
            adjusted = false;
        }
    }
}
