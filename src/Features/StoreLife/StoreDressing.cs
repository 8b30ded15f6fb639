using System;
using System.Collections.Generic;
using System.Linq;
using Overtime.Core;
using Overtime.Logic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Overtime.Features.StoreLife;

/// <summary>
/// Clones the store's own dressing pieces into the scene.
///
/// Every clone goes under one root object. The prefab's components are stripped before the clone is
/// given a place, and a clone that still carries a component it should not is refused rather than shown.
///
/// The mud is the store's grunge decal ("Decal Projector (2)") projected in steps along a short walk, each
/// step with a pivot that stands it on the floor it lands on.
/// </summary>
internal sealed class StoreDressing
{
    const string MudSource = "Decal Projector (2)";
    const float MudDepth = 0.6f;

    /// <summary>The x of the board wall: a note whose source hangs within 0.3 m of it is kept on the cork.</summary>
    const float BoardWallX = 13.33f;

    /// <summary>How much of a note's canvas the type fills at most.</summary>
    const float LabelFill = 0.86f;

    /// <summary>
    /// The store floor's height. A mud step that lands more than 0.3 m off it is not put down.
    /// </summary>
    const float FloorY = -1.38f;

    readonly ModuleLog _log;

    readonly List<GameObject> _built = new();

    /// <summary>
    /// Pieces still waiting to be cloned. <see cref="Begin"/> queues them and <see cref="BuildNext"/>
    /// builds one per call so the scene loader keeps rendering.
    /// </summary>
    readonly List<DressingPiece> _queue = new();

    /// <summary>Messages already logged once.</summary>
    readonly HashSet<string> _told = new(StringComparer.Ordinal);

    /// <summary>The scene's own top-level objects, listed once per build run and reused per piece.</summary>
    List<GameObject> _roots;

    /// <summary>How many pieces this load queued, and how many of those became a clone.</summary>
    int _queued;

    /// <summary>The inactive parent clones are made under before they are stripped.</summary>
    GameObject _staging;

    /// <summary>The parent every placed clone goes under.</summary>
    GameObject _root;

    /// <summary>The component type that made the last strip fail.</summary>
    static string _refusedBy;

    public StoreDressing(ModuleLog log)
    {
        _log = log;
    }

    public int Count => _built.Count;

    /// <summary>Destroys this build's clones. Used between runs of the same scene.</summary>
    public void Clear()
    {
        _queue.Clear();
        _roots = null;
        foreach (var clone in _built)
        {
            if (clone != null)
            {
                Object.Destroy(clone);
            }
        }

        _built.Clear();
    }

    /// <summary>
    /// Drops the tracked clones without destroying them, so they stay in the scene.
    /// </summary>
    public void Forget()
    {
        _built.Clear();
        _queue.Clear();
        _roots = null;
        // Dropping the staging and root references makes the next build start fresh ones, leaving
        // these in the scene.
        _staging = null;
        _root = null;
    }

    /// <summary>
    /// Clears the last build and queues the shown slice of the pieces for building, in the order given.
    /// </summary>
    public void Begin(IReadOnlyList<DressingPiece> pieces)
    {
        Clear();
        _queued = 0;
        _made = 0;
        _roots = null;
        IReadOnlyList<DressingPiece> shown = StoreLifeDressing.Shown(pieces);
        _queue.AddRange(shown);
        _queued = shown.Count;
    }

    int _made;

    public bool Building => _queue.Count > 0;

    /// <summary>How many of the queued pieces are built, and how many were queued this load.</summary>
    public (int Made, int Queued) Progress => (_made, _queued);

    /// <summary>
    /// Builds the next queued piece. Returns true once the queue is empty, whether or not everything
    /// built: a piece that will not show is skipped, logged once, and not retried.
    /// </summary>
    public bool BuildNext()
    {
        if (_queue.Count == 0)
        {
            return true;
        }

        DressingPiece piece = _queue[0];
        _queue.RemoveAt(0);
        // The scene's roots are listed once per run and dropped when the queue empties, so the
        // next run sees the scene afresh.
        _roots ??= Roots();
        if (Make(piece, _roots))
        {
            _made++;
        }
        else
        {
            // The message text is the key, so the same kind and anchor is logged once for as long
            // as this object lives.
            Once($"{piece.Kind} {piece.Anchor} could not go up, so it was left out");
        }

        if (_queue.Count == 0)
        {
            _roots = null;
            return true;
        }

        return false;
    }

    bool Make(DressingPiece piece, List<GameObject> roots) =>
        piece.Kind switch
        {
            DressingKind.MissingPoster => Poster(piece),
            DressingKind.Memorial => Memorial(piece, roots),
            DressingKind.Cobweb => Cobweb(piece, roots),
            DressingKind.DoorMud => DoorMud(piece),
            DressingKind.AisleMud => AisleMud(piece),
            _ => BoardNote(piece),
        };

    /// <summary>
    /// The missing poster: the store's own poster prefab with one of its styles picked and the name
    /// written in, hung on the wall the anchor's slot finds.
    /// </summary>
    bool Poster(DressingPiece piece)
    {
        GameObject prefab = AtlasPrefab("PosterPlaced");
        string written = Text("Diagetic Text", StoreLifeText.KeyFor(piece));
        if (prefab == null || written == null || !OnAWall(WallSlots[piece.Anchor % WallSlots.Length], out RaycastHit wall))
        {
            return false;
        }

        GameObject clone = Stage(prefab);
        // Everything the poster needs is read off its CreatingPoster before stripping, because
        // Strip removes that behaviour and its fields go with it.
        CreatingPoster cp = clone.GetComponentInChildren<CreatingPoster>(true);
        var texts = cp == null ? null : cp.finalTexts;
        var styles = cp == null ? null : cp.posterStyles;
        MeshRenderer posterMesh = cp == null ? null : cp.posterMesh;
        // The smaller of the two lengths keeps the pick a valid index into both the text layers
        // and the styles.
        int count = texts == null || styles == null ? 0 : Math.Min(texts.Length, styles.Length);
        if (count == 0 || posterMesh == null)
        {
            Object.Destroy(clone);
            return false;
        }

        int pick = piece.Variant % count;
        // The poster mesh shows the picked style: its first shared material is swapped for it.
        Material[] materials = posterMesh.sharedMaterials;
        if (materials != null && materials.Length > 0)
        {
            materials[0] = styles[pick];
            posterMesh.sharedMaterials = materials;
        }

        for (int o = 0; o < texts.Length; o++)
        {
            if (texts[o] != null)
            {
                texts[o].gameObject.SetActive(o == pick);
            }
        }

        TMPro.TextMeshProUGUI type = texts[pick];

        if (!Strip(clone))
        {
            return Refuse(clone);
        }

        // A picked style with no text layer is not put up.
        if (type == null)
        {
            Object.Destroy(clone);
            return false;
        }

        Write(type, StoreLifeText.FillName(written, piece.Name));

        // Set 1 cm off the wall, facing out of it.
        Place(clone, prefab.transform.lossyScale, wall.point + wall.normal * 0.01f, Quaternion.LookRotation(wall.normal));
        return true;
    }

    /// <summary>
    /// One board note: the written text on a copy of the quota note, hung at the anchor's board slot.
    /// </summary>
    bool BoardNote(DressingPiece piece)
    {
        string text = Written(piece);
        if (text == null || !BoardPose(piece.Anchor, out Vector3 position, out Quaternion rotation, out GameObject source))
        {
            return false;
        }

        return Note(source, text, position, rotation, 1f, onTheBoard: true);
    }

    /// <summary>
    /// A memorial at a doorstep: candles copied from the shrine, stood on the floor in front of the store
    /// front, and a card copied from the quota note hung on that front.
    /// </summary>
    bool Memorial(DressingPiece piece, List<GameObject> roots)
    {
        if (!OnTheGround(DoorstepSlots[piece.Anchor % DoorstepSlots.Length], 4f, out Vector3 ground))
        {
            return false;
        }

        // The store front is looked for 1.1 m above the doorstep ground, up to 1.8 m towards +x,
        // and must pass MemorialLayout's wall test.
        if (!Physics.Raycast(ground + Vector3.up * 1.1f, Vector3.right, out RaycastHit front, 1.8f, ~0,
                QueryTriggerInteraction.Ignore)
            || front.collider == null
            || !MemorialLayout.IsWall(front.collider.bounds.size.y,
                Mathf.Max(front.collider.bounds.size.x, front.collider.bounds.size.z), V(front.normal), V(Vector3.left)))
        {
            _log.Info($"memorial at doorstep {piece.Anchor}: no store front to stand it against, left out");
            return false;
        }

        float[] spots = CandleSpots[piece.Variant % CandleSpots.Length];
        IReadOnlyList<Vec3> candles = MemorialLayout.Candles(V(ground), V(front.point), V(front.normal), spots);
        int standing = 0;
        for (int o = 0; o < candles.Count; o++)
        {
            Transform candle = SceneSource(roots, "ShrineNetworkHolder", Candles[o % Candles.Length]);
            if (candle == null)
            {
                continue;
            }

            // Each candle turns 40° more than the one before, shifted 25° by the variant, so
            // neighbours and memorials differ.
            Quat turn = MemorialLayout.CandleRotation(Q(candle.rotation), 40f * o + 25f * piece.Variant);
            // Each candle spot is dropped from 1.5 m above, up to 3 m, onto level ground.
            if (OnTheGround(new Vector3(candles[o].X, candles[o].Y, candles[o].Z) + Vector3.up * 1.5f, 3f, out Vector3 spot)
                && Floor(candle.gameObject, spot, new Quaternion(turn.X, turn.Y, turn.Z, turn.W)))
            {
                standing++;
            }
        }

        bool card = false;
        string written = Text("Diagetic Text", StoreLifeText.KeyFor(piece));
        if (written != null && NoteFacing(out GameObject source, out Vector3 facing)
            && Vector3.Dot(front.normal, Vector3.left) > 0.7f)
        {
            Quaternion rotation = Quaternion.FromToRotation(facing, front.normal) * source.transform.rotation;
            card = Note(source, StoreLifeText.FillName(written, piece.Name),
                front.point + front.normal * NoteGap(source, facing), rotation);
        }

        _log.Info($"memorial at doorstep {piece.Anchor}: {standing} of {spots.Length} candles standing at the store front, the card {(card ? "up" : "not up")}");
        // The memorial counts as up when at least one candle stands or the card is up.
        return standing > 0 | card;
    }

    static Vec3 V(Vector3 v) => new(v.x, v.y, v.z);

    static Quat Q(Quaternion q) => new(q.x, q.y, q.z, q.w);

    /// <summary>A cobweb copied from the store's own, hung in the corner the anchor's slot looks into.</summary>
    bool Cobweb(DressingPiece piece, List<GameObject> roots)
    {
        Transform source = SceneSource(roots, "Store", "Cobweb");
        (Vector3 point, Vector3 toward) = CornerSlots[piece.Anchor % CornerSlots.Length];
        if (source == null || !Physics.Raycast(point, toward.normalized, out RaycastHit hit, 4f, ~0,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        GameObject clone = Stage(source.gameObject);
        if (!Strip(clone))
        {
            return Refuse(clone);
        }

        Place(clone, source.lossyScale, hit.point + hit.normal * 0.02f,
            Quaternion.LookRotation(hit.normal) * Quaternion.Euler(0f, 0f, piece.Variant * 90f));
        return true;
    }

    /// <summary>Mud walked in through the front door, offset sideways by the anchor.</summary>
    bool DoorMud(DressingPiece piece)
    {
        // Anchors 0, 1 and 2 give offsets of -0.3, 0 and 0.3 m; the walk runs 3.4 m along x from
        // just outside the door to inside.
        float offset = (piece.Anchor % 3 - 1) * 0.3f;
        Vector3 from = FrontDoor + new Vector3(-1.6f, 0f, offset);
        Vector3 to = FrontDoor + new Vector3(1.8f, 0f, offset * 0.5f + (piece.Variant == 0 ? 0.25f : -0.25f));
        return Mud(from, to, 5, piece.Variant);
    }

    /// <summary>Mud along an aisle, walked one way or the other by the variant.</summary>
    bool AisleMud(DressingPiece piece)
    {
        Vector3 centre = AisleSlots[piece.Anchor % AisleSlots.Length];
        Vector3 along = piece.Variant % 2 == 0 ? Vector3.forward : Vector3.back;
        // The walk is 2.4 m long, so 4 steps land 0.8 m apart, centred on the slot.
        return Mud(centre - along * 1.2f, centre + along * 1.2f, 4, piece.Variant);
    }

    /// <summary>
    /// Copies of the store's grunge decal in steps from one point to another, each on the store floor and
    /// turned a little from the last. Returns true when at least one step was put down.
    /// </summary>
    bool Mud(Vector3 from, Vector3 to, int steps, int variant)
    {
        GameObject source = GameObject.Find(MudSource);
        // The source must be a bare decal: no children, no network object, and at most two
        // components (its Transform and one other).
        if (source == null || source.transform.childCount > 0 || source.GetComponent<Fusion.NetworkObject>() != null
            || source.GetComponents<Component>().Length > 2)
        {
            Once("the store's grunge decal is not where it was, so the mud is left out");
            return false;
        }

        bool made = false;
        Vector3 along = to - from;
        along.y = 0f;
        for (int step = 0; step < steps; step++)
        {
            // Steps are spread evenly from one end to the other, e.g. 5 steps land at 0, 0.25,
            // 0.5, 0.75 and 1; a single step lands at the midpoint.
            float at = steps == 1 ? 0.5f : (float)step / (steps - 1);
            // A step that lands on something other than the store floor, such as a shelf top, is
            // skipped rather than stopping the walk.
            if (!OnTheGround(Vector3.Lerp(from, to, at), 4f, out Vector3 ground) || Mathf.Abs(ground.y - FloorY) > 0.3f)
            {
                continue;
            }

            GameObject clone = Stage(source);
            if (!Strip(clone))
            {
                // The walk stops at the first refused step; Refuse always returns false, so this
                // reports true when an earlier step was already put down.
                return Refuse(clone) | made;
            }

            var decal = clone.GetComponent<UnityEngine.Rendering.Universal.DecalProjector>();
            float scale = MudDepth - 0.05f * (step % 3);
            if (decal != null)
            {
                Vector3 size = decal.size;
                // The width comes out at 0.9, 0.8 or 0.7 m by step, and the height keeps the
                // decal's aspect; e.g. a 1.8 m wide decal is shrunk by 0.5.
                float shrink = (0.9f - 0.1f * (step % 3)) / Mathf.Max(size.x, 0.01f);
                decal.size = new Vector3(size.x * shrink, size.y * shrink, MudDepth);
                // With a depth of 0.6 and the pivot at 0.3, the box runs from the placed origin
                // 0.6 m along the projection; placed 0.3 m above the floor and facing down, it
                // spans 0.3 m above to 0.3 m below it.
                decal.pivot = new Vector3(0f, 0f, 0.3f);
                // A decal is sized through its own box, so the copy keeps the source's scale; only
                // a copy without one is scaled by 0.6, 0.55 or 0.5.
                scale = 1f;
            }

            // The projector looks straight down with its up along the walk, then each step turns
            // 37° more than the last, shifted 20° by the variant.
            Quaternion rotation = Quaternion.LookRotation(Vector3.down, along.sqrMagnitude > 0.01f ? along.normalized : Vector3.forward)
                                  * Quaternion.Euler(0f, 0f, 37f * step + 20f * variant);
            Place(clone, source.transform.lossyScale * scale, ground + Vector3.up * 0.3f, rotation);
            made = true;
        }

        return made;
    }

    /// <summary>
    /// The note's text in the game's own words: a pinned review writes its comment and reviewer in, every
    /// other note its name.
    /// </summary>
    static string Written(DressingPiece piece)
    {
        string written = Text("Diagetic Text", StoreLifeText.KeyFor(piece));
        if (written == null)
        {
            return null;
        }

        if (piece.Kind != DressingKind.PinnedReview)
        {
            return StoreLifeText.FillName(written, piece.Name);
        }

        string comment = Text("Reviews", piece.Key);
        string reviewer = Text("Reviewer Names", piece.Name);
        // A missing reviewer name still lets the review go up with an empty name; a missing
        // comment does not.
        return comment == null ? null : StoreLifeText.FillReview(written, comment, reviewer ?? string.Empty, piece.Number);
    }

    /// <summary>
    /// The quota note notes are copied from, and the level direction its front faces.
    /// </summary>
    static bool NoteFacing(out GameObject source, out Vector3 normal)
    {
        CurrentDayManager day = CurrentDayManager.Instance;
        source = day == null ? null : day.quotaNote;
        normal = Vector3.left;
        if (source == null)
        {
            return false;
        }

        Transform canvas = source.transform.Find("NoteCanvas");
        Vector3 forward = canvas == null ? Vector3.right : canvas.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude > 0.01f)
        {
            // A canvas's forward points away from the reader, so the note's front faces the
            // opposite way; a missing or near-vertical canvas leaves -x.
            normal = -forward.normalized;
        }

        return true;
    }

    /// <summary>
    /// How far the quota note stands off the surface behind it, clamped to a few millimetres.
    /// </summary>
    static float NoteGap(GameObject source, Vector3 normal)
    {
        // The probe starts 0.5 m in front of the note and looks back 1.5 m, ignoring the note's
        // own colliders.
        var hits = Physics.RaycastAll(source.transform.position + normal * 0.5f, -normal, 1.5f, ~0,
            QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        if (hits != null)
        {
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider != null && !hit.collider.transform.IsChildOf(source.transform) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                }
            }
        }

        // The gap is the nearest hit less 0.5 m, held between 2 and 50 mm, e.g. a hit at 0.53 m
        // gives 30 mm; with no hit it is 5 mm.
        return nearest != float.MaxValue ? Mathf.Clamp(nearest - 0.5f, 0.002f, 0.05f) : 0.005f;
    }

    /// <summary>
    /// Where a board slot's note hangs: in line with the quota note, against the surface behind the slot
    /// when that faces the note.
    /// </summary>
    static bool BoardPose(int slot, out Vector3 position, out Quaternion rotation, out GameObject source)
    {
        position = default;
        rotation = default;
        if (!NoteFacing(out source, out Vector3 facing))
        {
            return false;
        }

        // The quota note's own x with the slot's height and place along the board, set against the
        // surface behind it, facing the same way.
        BoardRect rect = StoreLifeBoard.Slot(slot);
        var start = new Vector3(source.transform.position.x, rect.CentreY, rect.CentreZ);
        float gap = NoteGap(source, facing);
        rotation = source.transform.rotation;
        // The surface behind is used only when it faces within about 45° of the note's front;
        // otherwise the note hangs at the slot's own point.
        position = Physics.Raycast(start + facing * 0.5f, -facing, out RaycastHit hit, 1.2f, ~0,
                   QueryTriggerInteraction.Ignore) && Vector3.Dot(hit.normal, facing) > 0.7f
            ? hit.point + facing * gap
            : start;
        return true;
    }

    /// <summary>
    /// A note copied from a source sheet: its camera comes off, one label is kept and written, and the copy
    /// is placed. Returns false when the copy could not go up.
    /// </summary>
    bool Note(GameObject source, string text, Vector3 position, Quaternion rotation, float size = 1f, bool onTheBoard = false)
    {
        if (source == null)
        {
            return false;
        }

        GameObject clone = Stage(source);
        // The whole camera child goes, not only its components, so no empty object is left under
        // the copy.
        Transform child = clone.transform.Find("Camera");
        if (child != null)
        {
            Object.DestroyImmediate(child.gameObject);
        }

        if (!Strip(clone))
        {
            return Refuse(clone);
        }

        TMPro.TMP_Text[] labels = clone.GetComponentsInChildren<TMPro.TMP_Text>(true);
        TMPro.TMP_Text type = null;
        if (labels != null)
        {
            foreach (var alternative in labels)
            {
                if (alternative == null)
                {
                    continue;
                }

                // The label named "Title" wins; otherwise the first label found stays and the rest are hidden.
                if (type == null || alternative.gameObject.name == "Title")
                {
                    if (type != null)
                    {
                        type.gameObject.SetActive(false);
                    }

                    type = alternative;
                }
                else
                {
                    alternative.gameObject.SetActive(false);
                }
            }
        }

        // A copy with no label is not put up.
        if (type == null)
        {
            Object.Destroy(clone);
            return false;
        }

        RectTransform canvas = type.rectTransform;
        RectTransform host = canvas.parent == null ? null : canvas.parent.TryCast<RectTransform>();

        // The label is sized from its parent canvas and the share of it the Note mesh's paper covers, and
        // centred on it.
        Vector2 paper = host == null ? canvas.rect.size : host.rect.size;
        (float widthShare, float heightShare) = PaperShare(clone, host);
        // Each axis uses its own share, and only the matching half of the result is kept.
        float width = StoreLifeBoard.LabelSize(paper.x, paper.y, canvas.localScale.x,
            canvas.localScale.y, widthShare).Item1;
        float height = StoreLifeBoard.LabelSize(paper.x, paper.y, canvas.localScale.x,
            canvas.localScale.y, heightShare).Item2;

        // With anchors and pivot centred, the size delta is the label's full size and it sits in
        // the middle of its canvas.
        canvas.anchorMin = new Vector2(0.5f, 0.5f);
        canvas.anchorMax = new Vector2(0.5f, 0.5f);
        canvas.pivot = new Vector2(0.5f, 0.5f);
        canvas.anchoredPosition = Vector2.zero;
        canvas.sizeDelta = new Vector2(width, height);
        type.alignment = TMPro.TextAlignmentOptions.Top;
        Write(type, text);

        Place(clone, source.transform.lossyScale * size, position, rotation);

        // A note copied from a sheet on the board wall is kept on the cork.
        if (onTheBoard && Mathf.Abs(source.transform.position.x - BoardWallX) < 0.3f)
        {
            KeepOnTheCork(clone);
        }

        return true;
    }

    /// <summary>
    /// The share of the label's canvas the type may fill, across and up: the Note mesh's size against the
    /// canvas's, each at most the fixed fill. A copy with no Note mesh or no canvas uses the fixed fill.
    /// </summary>
    static (float, float) PaperShare(GameObject clone, RectTransform canvas)
    {
        MeshRenderer paper = clone.GetComponentsInChildren<MeshRenderer>(true)
            .FirstOrDefault(r => r != null && r.gameObject.name == "Note");
        if (paper == null || canvas == null)
        {
            return (LabelFill, LabelFill);
        }

        Bounds bounds = paper.bounds;
        // The paper may lie along either level axis, so its longer level extent is taken as its
        // width.
        float along = Mathf.Max(bounds.size.x, bounds.size.z);
        float width = canvas.rect.width * canvas.lossyScale.x;
        float height = canvas.rect.height * canvas.lossyScale.y;
        if (along <= 0f || width <= 0f || height <= 0f)
        {
            return (LabelFill, LabelFill);
        }

        // Each share is the fixed fill scaled by paper over canvas, and never more than the fixed
        // fill, e.g. paper 0.2 m on a 0.25 m canvas gives 0.688.
        return (
            Mathf.Min(LabelFill, LabelFill * along / width),
            Mathf.Min(LabelFill, LabelFill * bounds.size.y / height));
    }

    /// <summary>
    /// Shrinks a note copy to the width the board allows and moves it back inside the board, along the
    /// board and up only.
    /// </summary>
    static void KeepOnTheCork(GameObject clone)
    {
        Renderer[] renderers = clone.GetComponentsInChildren<Renderer>(false);
        if (renderers == null || renderers.Length == 0)
        {
            return;
        }

        // The world bounds of every enabled renderer.
        Bounds bounds = default;
        bool measured = false;
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null || !renderer.enabled)
            {
                continue;
            }

            if (measured)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            else
            {
                bounds = renderer.bounds;
                measured = true;
            }
        }

        if (!measured)
        {
            return;
        }

        // The board runs along z at a fixed x, so z is its width and y its height.
        var wanted = new BoardRect(bounds.center.z, bounds.center.y, bounds.size.z, bounds.size.y);

        // Shrink to the clamped width, then move to the clamped centre.
        var clamped = StoreLifeBoard.Clamp(wanted);
        float scale = wanted.Width > 0f ? clamped.Width / wanted.Width : 1f;
        // Only a shrink is applied; a clamped width equal to or wider than the note leaves its
        // scale alone.
        if (scale < 0.999f)
        {
            clone.transform.localScale *= scale;
        }

        clone.transform.position += new Vector3(0f, clamped.CentreY - wanted.CentreY, clamped.CentreZ - wanted.CentreZ);
    }

    /// <summary>Writes a label, letting it shrink down to a quarter of its own size to fit, and shows it.</summary>
    static void Write(TMPro.TMP_Text label, string text)
    {
        // A label with no font size falls back to 36, which may then shrink as far as 9; the
        // minimum never drops below 1.
        float size = label.fontSize > 0f ? label.fontSize : 36f;
        label.richText = true;
        label.enableWordWrapping = true;
        label.enableAutoSizing = true;
        label.fontSizeMax = size;
        label.fontSizeMin = Math.Max(1f, size * 0.25f);
        label.text = text;
        label.gameObject.SetActive(true);
    }

    GameObject Root()
    {
        // Unity's equality also treats a destroyed root as null, so a destroyed root is made
        // again.
        if (_root == null)
        {
            _root = new GameObject("Overtime Store Life");
        }

        return _root;
    }

    /// <summary>
    /// Copies a source under an inactive parent, so nothing on the copy runs before it is stripped.
    /// </summary>
    GameObject Stage(GameObject source)
    {
        if (_staging == null)
        {
            _staging = new GameObject("Overtime Store Life Staging");
            _staging.SetActive(false);
        }

        // Made under the inactive staging parent, so no Awake or OnEnable on the copy runs while
        // it still carries its behaviours.
        GameObject clone = Object.Instantiate(source, _staging.transform, false);
        // Only the copy's own flag is set here; it stays inactive in the hierarchy until Place
        // moves it under the active root.
        clone.SetActive(true);
        return clone;
    }

    void Place(GameObject clone, Vector3 scale, Vector3 position, Quaternion rotation)
    {
        // Placing is the last step after Strip, so the copy only becomes active once it holds
        // nothing but kept components.
        LooksOnly.Untag(clone);
        clone.transform.SetParent(Root().transform, false);
        // The root is created at the origin with unit scale and never moved here, so this local
        // scale equals the world scale passed in.
        clone.transform.localScale = scale;
        clone.transform.SetPositionAndRotation(position, rotation);
        _built.Add(clone);
    }

    /// <summary>
    /// A floor piece copied from a scene source, set so its lowest part stands on the given ground.
    /// </summary>
    bool Floor(GameObject source, Vector3 ground, Quaternion rotation)
    {
        if (source == null)
        {
            return false;
        }

        GameObject clone = Stage(source);
        if (!Strip(clone))
        {
            return Refuse(clone);
        }

        // The copy's origin need not sit on its geometry, so its lowest enabled part is set on the ground.
        Place(clone, source.transform.lossyScale, ground, rotation);
        Renderer[] parts = clone.GetComponentsInChildren<Renderer>(false);
        if (parts != null && parts.Length > 0)
        {
            float lowest = float.MaxValue;
            foreach (Renderer part in parts)
            {
                if (part != null && part.enabled)
                {
                    lowest = Math.Min(lowest, part.bounds.min.y);
                }
            }

            if (lowest < float.MaxValue)
            {
                // The copy is lifted or lowered by the gap between its lowest enabled renderer and
                // the ground.
                clone.transform.position += Vector3.up * (ground.y - lowest);
            }
        }

        return true;
    }

    /// <summary>
    /// Removes every component a copy may not keep, in up to four passes, and reports whether the copy
    /// came out clean.
    /// </summary>
    static bool Strip(GameObject clone)
    {
        // A component another component requires is not removed while that one remains, so later
        // passes retry what an earlier pass could not take off.
        for (int pass = 0; pass < 4; pass++)
        {
            int removed = 0;
            var components = clone.GetComponentsInChildren<Component>(true);
            if (components == null)
            {
                return false;
            }

            foreach (Component component in components)
            {
                if (component == null)
                {
                    continue;
                }

                string name = component.GetIl2CppType().Name;
                bool behaviour = component.TryCast<MonoBehaviour>() != null;
                if (Keep(name, behaviour))
                {
                    continue;
                }

                // The first pass removes behaviours only, the NetworkObject aside, so what depends on
                // another component goes before it does.
                if (pass != 0 || behaviour && name != "NetworkObject")
                {
                    Object.DestroyImmediate(component);
                    removed++;
                }
            }

            // Pass 0 always leaves the plain components behind by design, so only a later pass
            // that removes nothing ends the loop early.
            if (pass > 0 && removed == 0)
            {
                break;
            }
        }

        return Stripped(clone);
    }

    static bool Stripped(GameObject clone)
    {
        var components = clone.GetComponentsInChildren<Component>(true);
        if (components == null)
        {
            return false;
        }

        foreach (Component component in components)
        {
            if (component == null)
            {
                continue;
            }

            string name = component.GetIl2CppType().Name;
            if (!Keep(name, component.TryCast<MonoBehaviour>() != null))
            {
                _refusedBy = name;
                return false;
            }
        }

        return true;
    }

    bool Refuse(GameObject clone)
    {
        string name = clone == null ? "a copy" : clone.name;
        if (clone != null)
        {
            Object.DestroyImmediate(clone);
        }

        // Refusals are logged once per copy name; the component named is the last one that failed
        // a strip.
        if (_told.Add("refused " + name))
        {
            _log.Warning($"{name} kept a {_refusedBy} after stripping, so it is not put up");
        }

        return false;
    }

    /// <summary>
    /// The two lists are separate: a name is only kept when it is on the list for its own sort.
    /// </summary>
    static bool Keep(string name, bool behaviour) =>
        behaviour ? KeptBehaviours.Contains(name) : KeptComponents.Contains(name);

    static List<GameObject> Roots()
    {
        var roots = new List<GameObject>();
        var found = UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects();
        if (found != null)
        {
            foreach (GameObject root in found)
            {
                if (root != null)
                {
                    roots.Add(root);
                }
            }
        }

        return roots;
    }

    static Transform SceneSource(List<GameObject> roots, string root, string path)
    {
        foreach (GameObject candidate in roots)
        {
            // Several roots may share a name; the first that holds the path is used.
            if (candidate.name == root)
            {
                Transform found = candidate.transform.Find(path);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    static GameObject AtlasPrefab(string name)
    {
        SaveManager save = SaveManager.Instance;
        var atlas = save == null ? null : save.instantiablesAtlas;
        if (atlas == null)
        {
            return null;
        }

        foreach (GameObject prefab in atlas)
        {
            if (prefab != null && prefab.name == name)
            {
                return prefab;
            }
        }

        return null;
    }

    /// <summary>
    /// Probes from a slot, at three heights, for a static wall that faces back at it.
    /// </summary>
    static bool OnAWall((Vector3 Point, Vector3 Normal) slot, out RaycastHit hit)
    {
        foreach (float lift in new[] { 0f, 0.3f, -0.25f })
        {
            // A hit closer than 0.2 m, one facing more than about 45° away from the probe, or one
            // on a rigidbody is refused, and the next height is tried.
            if (Physics.Raycast(slot.Point + Vector3.up * lift, slot.Normal, out hit, 3.5f, ~0, QueryTriggerInteraction.Ignore)
                && hit.distance > 0.2f
                && Vector3.Dot(hit.normal, -slot.Normal) > 0.7f
                && hit.rigidbody == null)
            {
                return true;
            }
        }

        hit = default;
        return false;
    }

    /// <summary>The static, level ground straight below a point, within reach.</summary>
    static bool OnTheGround(Vector3 from, float reach, out Vector3 ground)
    {
        if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, reach, ~0, QueryTriggerInteraction.Ignore)
            && hit.normal.y > 0.8f
            && hit.rigidbody == null)
        {
            ground = hit.point;
            return true;
        }

        ground = default;
        return false;
    }

    /// <summary>The game's own text for a row, or null when the row is absent or its text is missing.</summary>
    static string Text(string category, string key)
    {
        JSONAccess json = JSONAccess.Instance;
        if (json == null || string.IsNullOrEmpty(key) || !GameText.HasMiscRow(category, key))
        {
            return null;
        }

        string text = json.GetMiscText(category, key);
        return MissingText.IsMissing(text) ? null : text;
    }

    void Once(string message)
    {
        if (_told.Add(message))
        {
            _log.Info(message);
        }
    }

    /// <summary>Behaviours a copy may keep.</summary>
    static readonly HashSet<string> KeptBehaviours = new(StringComparer.Ordinal)
    {
        "TextMeshProUGUI", "TextMeshPro", "Image", "RawImage", "CanvasScaler",
        "UniversalAdditionalLightData", "DecalProjector",
    };

    /// <summary>Plain components a copy may keep.</summary>
    static readonly HashSet<string> KeptComponents = new(StringComparer.Ordinal)
    {
        "Transform", "RectTransform", "MeshFilter", "MeshRenderer", "SkinnedMeshRenderer", "LODGroup",
        "Canvas", "CanvasRenderer", "ParticleSystem", "ParticleSystemRenderer", "Light",
    };

    /// <summary>
    /// Where a poster's probe starts and which way it looks for a wall.
    /// </summary>
    static readonly (Vector3 Point, Vector3 Normal)[] WallSlots =
    {
        (new Vector3(-8.8f, 0.35f, 3.6f), Vector3.left),
        (new Vector3(-8.8f, 0.35f, -0.3f), Vector3.left),
        (new Vector3(-4f, 0.35f, 7.8f), Vector3.forward),
        (new Vector3(0.9f, 0.35f, -4f), Vector3.back),
        (new Vector3(6.8f, 0.35f, -2f), Vector3.right),
        (new Vector3(-7.6f, 0.35f, -4f), Vector3.back),
    };

    static readonly Vector3 FrontDoor = new(-10.2f, 1f, 1.68f);

    /// <summary>The doorstep spots a memorial stands at, each dropped to the floor below it.</summary>
    static readonly Vector3[] DoorstepSlots =
    {
        new(-11f, 1f, 3.6f), new(-11f, 1f, -0.2f), new(-11.5f, 1f, 4.4f),
    };

    static readonly Vector3[] AisleSlots =
    {
        new(-1.6f, 1f, 3.4f), new(0.9f, 1f, -1.8f), new(3.4f, 1f, 6f), new(-1.6f, 1f, -1.5f), new(5.9f, 1f, 0.8f),
    };

    /// <summary>Where a cobweb's probe starts under the ceiling, and the corner it looks into.</summary>
    static readonly (Vector3 Point, Vector3 Toward)[] CornerSlots =
    {
        (new Vector3(-9f, 3.3f, 8.6f), new Vector3(-1f, 0f, 1f)),
        (new Vector3(-9f, 3.3f, -4.6f), new Vector3(-1f, 0f, -1f)),
        (new Vector3(7f, 3.3f, 8.6f), new Vector3(1f, 0f, 1f)),
        (new Vector3(6.5f, 3.3f, -4.6f), new Vector3(1f, 0f, -1f)),
    };

    /// <summary>The shrine's candles, by their path under the shrine holder.</summary>
    static readonly string[] Candles =
    {
        "Shrine (1)/candle 2 low", "Shrine (1)/candle 2 low (1)", "Shrine (1)/candle 2 low (3)",
        "Shrine (1)/cande 3 low", "Shrine (1)/cande 3 low (1)",
    };

    /// <summary>The candle rows a memorial may have, as offsets along the store front.</summary>
    static readonly float[][] CandleSpots =
    {
        new[] { -0.2f, 0f, 0.2f },
        new[] { -0.45f, -0.3f, 0.3f, 0.45f },
        new[] { -0.15f, 0.15f },
        new[] { -0.5f, -0.25f, 0f, 0.25f, 0.5f },
    };
}
