using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree;

public static class MassPlant
{
    public static bool Held
    {
        get
        {
            BepInEx.Configuration.KeyboardShortcut k = Plugin.MassPlantKey?.Value ?? default;
            // TestHeld makes the key count as held with no real key press.
            return TestHeld || (k.MainKey != KeyCode.None && UnityEngine.Input.GetKey(k.MainKey));
        }
    }

    private static bool Allowed
    {
        get => Progress.Current?.Stats?.Has(Stat.MassPlant) == true;
    }

    private static bool ShiftHeld
    {
        get => UnityEngine.Input.GetKey(KeyCode.LeftShift) || UnityEngine.Input.GetKey(KeyCode.RightShift);
    }

    private static readonly List<GameObject> ghosts = [];

    private static float spacing = 1.0f;
    private static readonly HarmonyLib.AccessTools.FieldRef<Player, int> placeRotation = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");

    private static readonly HarmonyLib.AccessTools.FieldRef<Player, float> placeDegrees = AccessTools.FieldRefAccess<Player, float>("m_placeRotationDegrees");

    internal static int snapPoint = 0;

    private const float Step = 22.5f;
    private const float SpacingStep = 0.1f;
    private const float SpacingMax = 3.0f;
    private static float bedAngle = 0;
    private static float wheel = 0;
    private static int fine = 0;
    private const int Fine = 3;
    private static Quaternion aimFrame = Quaternion.identity;
    private static float aimStep = 1;
    private static float joinedSaidAt = -10;
    private static LineRenderer anchorBeam;
    private static TextMeshProUGUI controls;
    private static bool busy;
    private static GameObject ghostOf;
    private static int ghostCount;
    internal static bool TestHeld;
    private static GameObject holder;
    private static int mask;
    private static bool aimBuilding;

    internal static Vector4 TestExtent
    {
        get
        {
            Extent(out float x0, out float x1, out float z0, out float z1);
            return new Vector4(x0, x1, z0, z1);
        }
    }

    private const string KAngle = "PT_BedAngle";
    private const string KStep = "PT_BedStep";
    private static bool aimJoined;
    private static Vector3 shownAt;
    private static Quaternion shownFrame = Quaternion.identity;
    private static float shownStep;
    private static bool shownJoined;
    private static float shownTime = -10;

    private static bool tagging;
    private static float tagAngle;
    private static float tagStep;

    private static bool ControlsActive
    {
        get => Allowed && Player.m_localPlayer != null
            && Player.m_localPlayer.m_placementGhost != null
            && Player.m_localPlayer.m_placementGhost.activeSelf
            && Player.m_localPlayer.m_placementGhost.GetComponent<Plant>() != null;
    }

    internal static int LastPlanted = 0;

    internal static Short LastShort = Short.None;

    internal static int ShownCells = 0;

    internal static void ChangeAnchor(int direction)
    {
        // Adding 5 keeps the result non-negative when the direction is -1, because C# % keeps the
        // sign of the dividend.
        snapPoint = (snapPoint + direction + 5) % 5;
    }

    internal static void Resize(bool rows)
    {
        ConfigEntry<int> e = rows ? Plugin.MassPlantLength : Plugin.MassPlantWidth;
        // The size grows one at a time from 1 to 15, then wraps back to 1.
        e.Value = e.Value >= 15 ? 1 : e.Value + 1;
    }

    private static void TakeKeys()
    {
        if (InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() || Chat.instance.IsChatDialogWindowVisible() || Game.IsPaused())
        {
            return;
        }

        bool left = ZInput.GetButtonDown("TabLeft");
        bool right = ZInput.GetButtonDown("TabRight");

        if (ShiftHeld)
        {
            if (left)
            {
                Resize(true);
            }

            if (right)
            {
                Resize(false);
            }
        }
        else
        {
            if (left)
            {
                ChangeAnchor(-1);
            }

            if (right)
            {
                ChangeAnchor(1);
            }
        }
    }

    private static void ShowAnchor(Vector3 at)
    {
        if (anchorBeam == null)
        {
            Shader shader = GameShaders.Find("Sprites/Default", "Particles/Standard Unlit");

            if (shader == null)
            {
                return;
            }

            anchorBeam = new GameObject("PT_BedAnchor").AddComponent<LineRenderer>();
            anchorBeam.sharedMaterial = new Material(shader);
            anchorBeam.positionCount = 2;
            anchorBeam.useWorldSpace = true;
            anchorBeam.startWidth = 0.065f;
            anchorBeam.endWidth = 0.025f;
            anchorBeam.startColor = new Color(0.2f, 1, 0.3f, 0.95f);
            anchorBeam.endColor = new Color(0.2f, 1, 0.3f, 0.1f);
            anchorBeam.shadowCastingMode = ShadowCastingMode.Off;
            anchorBeam.receiveShadows = false;
        }

        anchorBeam.gameObject.SetActive(true);
        anchorBeam.SetPosition(0, at + Vector3.up * 0.08f);
        anchorBeam.SetPosition(1, at + Vector3.up * 1.1f);
    }

    internal static void Turn(int notches)
    {
        Player me = Player.m_localPlayer;
        // fine builds up thirds of a game rotation notch. Whole notches go into the player's
        // placeRotation.
        fine += notches;
        // FloorToInt with a float division rounds down for negative values too. Example: fine -1
        // gives steps -1 and leaves fine at 2, so the remainder stays between 0 and 2.
        int steps = Mathf.FloorToInt(fine / (float)Fine);
        fine -= steps * Fine;

        if (me != null)
        {
            placeRotation(me) += steps;
            bedAngle = Angle(me);
        }
        else
        {
            // With no player, only the local angle turns, by a third of 22.5° per notch.
            bedAngle = Mathf.Repeat(bedAngle + notches * Step / Fine, 360f);
        }
    }

    internal static float Angle(Player me)
    {
        // The angle includes the leftover thirds, so the bed can turn finer than the game's own
        // snap.
        return Mathf.Repeat((placeRotation(me) + fine / (float)Fine) * placeDegrees(me), 360f);
    }

    private static Quaternion Frame
    {
        get
        {
            Player me = Player.m_localPlayer;

            if (me != null)
            {
                bedAngle = Angle(me);
            }

            return Quaternion.Euler(0, bedAngle, 0);
        }
    }

    private static float MinStep(Plant plant)
    {
        // The step is twice the plant's spacing radius, but never below 0.4 m.
        return Mathf.Max(0.4f, Farming.Spacing(plant) * 2);
    }

    private static float StepOf(Plant plant)
    {
        return MinStep(plant) * spacing;
    }

    private static void Remember(Vector3 at)
    {
        shownAt = at;
        shownFrame = aimFrame;
        shownStep = aimStep;
        shownJoined = aimJoined;
        shownTime = Time.time;
    }

    private static bool Shown(Vector3 at)
    {
        // A preview counts as the same if it is less than a second old and within 5 cm (0.0025 is
        // 0.05 squared).
        return Time.time - shownTime < 1f && (at - shownAt).sqrMagnitude < 0.0025f;
    }

    private static void Aim(Vector3 at, Plant plant, out Vector3 centre)
    {
        float step = StepOf(plant);
        centre = at;
        aimFrame = Frame;
        aimStep = step;
        bool was = aimJoined;
        aimJoined = false;
        aimBuilding = false;

        Extent(out float x0, out float x1, out float z0, out float z1);
        // The search radius is the bed's larger half size plus two cells, in steps of at least 1
        // m.
        float cells = (Mathf.Max(Mathf.Max(-x0, x1), Mathf.Max(-z0, z1)) + 2) * Mathf.Max(step, 1);
        Plant neighbour = Nearest(at, cells, null);

        if (neighbour != null && Bed(neighbour, step, out float n, out float joined))
        {
            Vector3 local = Quaternion.Inverse(aimFrame) * (neighbour.transform.position - at);
            float reach = Mathf.Max(step, joined);
            float slack = 1.6f;

            // The neighbour counts only when it falls inside the planned bed grown by 1.6 cells on
            // every side, measured in the larger of the own step and the neighbour's step.
            if (local.x >= (x0 - slack) * reach && local.x <= (x1 + slack) * reach && local.z >= (z0 - slack) * reach && local.z <= (z1 + slack) * reach)
            {
                float minStep = MinStep(plant);

                // When the neighbour's step is below the minimum, it is raised to the smallest
                // whole multiple that reaches the minimum, so the new rows still line up with the
                // old grid. Example: joined 0.5 and minimum 1.2 give ceil(2.4) = 3, so the step
                // becomes 1.5.
                if (joined < minStep)
                {
                    // The 0.001 keeps an exact multiple from rounding one step too far. 1.0 / 0.5
                    // can come out as 2.0000001, which would give 3 instead of 2.
                    joined *= Mathf.Ceil(minStep / joined - 0.001f);
                }

                aimFrame = Quaternion.Euler(0, n, 0);
                aimStep = joined;
                aimJoined = true;

                Vector3 c = neighbour.transform.position;
                Vector3 rel = Quaternion.Inverse(aimFrame) * (at - c);
                // The centre is rounded onto the neighbour's lattice, so the new cells fall
                // exactly on the old rows and columns.
                rel.x = Mathf.Round(rel.x / joined) * joined;
                rel.z = Mathf.Round(rel.z / joined) * joined;
                rel.y = 0;
                centre = c + aimFrame * rel;
                centre.y = at.y;

                // The grid is moved away from cells that are already planted, so a joined bed does
                // not overlap the old one.
                centre = OffTheBed(centre, joined);
            }
        }

        // A building snap point is used only when no planted bed was joined.
        if (!aimJoined && BuildingAnchor(at, out Vector3 building, out Quaternion frame))
        {
            centre = building;
            aimFrame = frame;
            aimJoined = true;
            aimBuilding = true;
        }

        // The message shows only when a join begins, and at most once every 1.5 s, so it does not
        // flash every frame.
        if (aimJoined && !was && Time.time - joinedSaidAt > 1.5f)
        {
            joinedSaidAt = Time.time;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, aimBuilding ? L.Id("ui.mass-plant.snapped-to-building", "The bed snaps to the building") : L.Id("ui.mass-plant.the-bed-joins-the-one", "The bed joins the one next to it"));
        }
    }

    /// <summary>
    /// x goes in the high 32 bits. z is cast to uint so a negative z does not spread sign bits into
    /// the x half. Example: (1, -1) gives 0x1_FFFFFFFF.
    /// </summary>
    private static long CellKey(int x, int z)
    {
        return ((long)x << 32) ^ (uint)z;
    }

    private static Vector3 OffTheBed(Vector3 centre, float step)
    {
        Extent(out float x0, out float x1, out float z0, out float z1);
        int width = (int)(x1 - x0) + 1;
        int length = (int)(z1 - z0) + 1;

        if (mask == 0)
        {
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }

        // The search radius covers the bed twice over plus two cells, so the planted cells of any
        // shift that is tried are all collected.
        float reach = (Mathf.Max(width, length) * 2 + 2) * step;
        int hit = Physics.OverlapSphereNonAlloc(centre, reach, Plant.s_colliders, mask);
        // occupied is a shared static set, refilled on each call.
        occupied.Clear();
        Quaternion inv = Quaternion.Inverse(aimFrame);

        for (int i = 0; i < hit; i++)
        {
            Plant plant = Plant.s_colliders[i] != null ? Plant.s_colliders[i].GetComponentInParent<Plant>() : null;

            if (plant == null)
            {
                continue;
            }

            Vector3 local = inv * (plant.transform.position - centre);
            float x = local.x / step;
            float z = local.z / step;
            int cx = Mathf.RoundToInt(x);
            int cz = Mathf.RoundToInt(z);

            // A plant counts toward a cell only within 0.35 steps of the cell's centre. Plants
            // that are off the grid do not block it.
            if (Mathf.Abs(x - cx) > 0.35f || Mathf.Abs(z - cz) > 0.35f)
            {
                continue;
            }

            occupied.Add(CellKey(cx, cz));
        }

        if (occupied.Count == 0)
        {
            return centre;
        }

        if (Fits(0, 0))
        {
            return centre;
        }

        int bestX = 0;
        int bestZ = 0;
        int bestReach = int.MaxValue;

        // This finds the shift of the whole bed with the smallest Manhattan distance that overlaps
        // no planted cell. On a tie, the first one found in scan order wins. If no shift fits, the
        // centre stays put.
        for (int shiftZ = -length; shiftZ <= length; shiftZ++)
        {
            for (int shiftX = -width; shiftX <= width; shiftX++)
            {
                int away = Mathf.Abs(shiftX) + Mathf.Abs(shiftZ);

                if (away >= bestReach || !Fits(shiftX, shiftZ))
                {
                    continue;
                }

                bestReach = away;
                bestX = shiftX;
                bestZ = shiftZ;
            }
        }

        return bestReach == int.MaxValue ? centre : centre + aimFrame * new Vector3(bestX * step, 0, bestZ * step);

        bool Fits(int sx, int sz)
        {
            for (int cz = (int)z0; cz <= (int)z1; cz++)
            {
                for (int cx = (int)x0; cx <= (int)x1; cx++)
                {
                    if (occupied.Contains(CellKey(cx + sx, cz + sz)))
                    {
                        return false;
                    }
                }
            }

            return true;
        }
    }

    private static float Sq(float x) => x * x;

    private static void Extent(out float x0, out float x1, out float z0, out float z1)
    {
        int width = Mathf.Clamp(Plugin.MassPlantWidth.Value, 1, 15);
        int length = Mathf.Clamp(Plugin.MassPlantLength.Value, 1, 15);
        // The anchors are: 0 centre, 1 near left, 2 near right, 3 far right, 4 far left. Example:
        // width 4 at centre gives x from -2 to 1, and at near right x from -3 to 0.
        x0 = snapPoint == 0 ? -(width / 2) : snapPoint == 2 || snapPoint == 3 ? 1 - width : 0;
        x1 = x0 + width - 1;
        z0 = snapPoint == 0 ? -(length / 2) : snapPoint == 3 || snapPoint == 4 ? 1 - length : 0;
        z1 = z0 + length - 1;
    }

    /// <summary>
    /// This always returns true. With no stored tag, the angle and step are guessed from the
    /// nearest other plant. If there is none, or it is closer than 0.2 m, the own angle and step
    /// are kept.
    /// </summary>
    private static bool Bed(Plant p, float own, out float angle, out float step)
    {
        angle = bedAngle;
        step = own;
        ZDO zdo = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;

        if (zdo != null)
        {
            float a = zdo.GetFloat(KAngle, -1f);
            float s = zdo.GetFloat(KStep, 0);

            // A stored angle of -1 or a step of 0.1 or less means the plant has no bed tag.
            if (a >= 0 && s > 0.1f)
            {
                angle = a;
                step = s;
                return true;
            }
        }

        Plant nearest = Nearest(p.transform.position, Mathf.Max(own, 1f) * 2.5f, p);

        if (nearest == null)
        {
            return true;
        }

        Vector3 d = nearest.transform.position - p.transform.position;
        d.y = 0;

        if (d.magnitude < 0.2f)
        {
            return true;
        }

        // The angle is taken modulo 90 because a square grid looks the same every quarter turn.
        // Example: a neighbour 1 m right and 1 m ahead gives 45° and a step of about 1.414.
        angle = Mathf.Repeat(Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 90f);
        step = d.magnitude;
        return true;
    }

    public static string Describe(Player p)
    {
        GameObject g = p != null ? p.m_placementGhost : null;
        Plant plant = g != null ? g.GetComponent<Plant>() : null;

        if (plant == null)
        {
            return "в руках нет саженца - возьми семена и наведи призрак на землю";
        }

        Vector3 at = g.transform.position;
        Aim(at, plant, out Vector3 centre);
        StringBuilder s = new StringBuilder();
        s.Append($"саженец {Utils.GetPrefabName(g)}, радиус роста {plant.m_growRadius:0.##}, ");
        s.Append("густой посев " + (Progress.Current?.Stats?.Has(Stat.PlantCrowding) == true ? "да" : "нет") + "\n");
        s.Append($"шаг: свой {StepOf(plant):0.###} (наименьший {MinStep(plant):0.###} x множитель колеса {spacing:0.0}), ");
        s.Append($"взятый грядкой {aimStep:0.###}\n");
        s.Append($"оси {aimFrame.eulerAngles.y:0.#}° (колесо {bedAngle:0.#}°), пристроена к соседней: {(aimJoined ? "да" : "нет")}\n");
        s.Append("привязка к постройке: " + (aimBuilding ? "да" : "нет") + "\n");
        s.Append($"грядка {Mathf.Clamp(Plugin.MassPlantWidth.Value, 1, 15)} x {Mathf.Clamp(Plugin.MassPlantLength.Value, 1, 15)}, ");
        s.Append($"центр по ширине {Plugin.MassPlantCentreWidth.Value}, по длине {Plugin.MassPlantCentreLength.Value}\n");

        Plant neighbour = Nearest(at, Mathf.Max(StepOf(plant), 1f) * 2.5f, null);

        if (neighbour == null)
        {
            s.Append("соседних посадок рядом нет\n");
        }
        else
        {
            ZDO z = neighbour.m_nview != null && neighbour.m_nview.IsValid() ? neighbour.m_nview.GetZDO() : null;
            s.Append($"ближайшая посадка {Utils.GetPrefabName(neighbour.gameObject)} в {Vector3.Distance(neighbour.transform.position, at):0.##} м, ");
            s.Append(z == null ? "без записи о грядке\n" : $"её запись: оси {z.GetFloat(KAngle, -1):0.#}°, шаг {z.GetFloat(KStep, 0):0.###}\n");
        }

        int shown = 0;

        foreach (Vector3 cell in Bed(centre, aimFrame, plant))
        {
            if (shown >= 6)
            {
                s.Append("…\n");
                break;
            }

            s.Append($"  клетка {shown}: {cell.x:0.##} {cell.z:0.##}" + (Ground(cell, out Vector3 ground) ? $" -> земля {ground.x:0.##} {ground.z:0.##}" : " -> земли нет") + "\n");
            shown++;
        }

        return s.ToString().TrimEnd();
    }

    private static Plant Nearest(Vector3 at, float radius, Plant except)
    {
        if (mask == 0)
        {
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }

        int n = Physics.OverlapSphereNonAlloc(at, radius, Plant.s_colliders, mask);
        Plant best = null;
        float bestD = float.MaxValue;

        for (int i = 0; i < n; i++)
        {
            Collider c = Plant.s_colliders[i];
            Plant p = c != null ? c.GetComponentInParent<Plant>() : null;

            if (p == null || p == except)
            {
                continue;
            }

            Vector3 d = p.transform.position - at;
            d.y = 0;

            if (d.sqrMagnitude < bestD)
            {
                bestD = d.sqrMagnitude;
                best = p;
            }
        }

        return best;
    }

    private static bool Taken(Vector3 at, float step)
    {
        return Nearest(at, step * 0.35f, null) != null;
    }

    private static IEnumerable<Vector3> Bed(Vector3 centre, Quaternion rot, Plant plant)
    {
        float step = aimStep;
        float spacing = MinStep(plant);

        // The aim step falls back to the minimum if it is 0.05 or less, or NaN. The negated
        // comparison is already true for NaN.
        if (!(step > 0.05f) || float.IsNaN(step))
        {
            step = spacing;
        }

        int width = Mathf.Clamp(Plugin.MassPlantWidth.Value, 1, 15);
        int length = Mathf.Clamp(Plugin.MassPlantLength.Value, 1, 15);
        Vector3 across = rot * Vector3.right * step;
        Vector3 along = rot * Vector3.forward * step;
        Extent(out float x0, out float x1, out float z0, out float z1);
        Vector3 first = centre + across * x0 + along * z0;

        for (int row = 0; row < length; row++)
        {
            Vector3 at = first + along * row;

            for (int col = 0; col < width; col++)
            {
                yield return at;
                at += across;
            }
        }
    }

    private static IEnumerable<Vector3> Nearest(IEnumerable<Vector3> cells, Vector3 centre)
    {
        Quaternion inv = Quaternion.Inverse(aimFrame);
        float step = Mathf.Max(0.05f, aimStep);
        List<Vector3> all = new List<Vector3>(cells);
        // The sort order is: rows nearer the centre first; within a row, cells level with or
        // behind the centre before those in front; then by sideways distance.
        all.Sort(new Comparison<Vector3>((Vector3 c0, Vector3 c1) =>
        {
            Vector3 a = inv * (c0 - centre);
            Vector3 b = inv * (c1 - centre);
            int rowA = Mathf.RoundToInt(Mathf.Abs(a.z) / step);
            int rowB = Mathf.RoundToInt(Mathf.Abs(b.z) / step);

            if (rowA != rowB)
            {
                return rowA.CompareTo(rowB);
            }

            int aInFront = a.z < -0.01f ? 1 : 0;
            int bInFront = b.z < -0.01f ? 1 : 0;

            if (aInFront != bInFront)
            {
                return aInFront.CompareTo(bInFront);
            }

            return Mathf.Abs(a.x).CompareTo(Mathf.Abs(b.x));
        }));
        return all;
    }

    private static float BuildStamina(Player p)
    {
        return p.GetRightItem() == null || p.m_buildPieces == null ? 0 : p.GetBuildStamina();
    }

    internal enum Short
    {
        None,

        Seeds,

        Stamina
    }

    internal static int Affordable(Player p, Piece piece, out Short limit)
    {
        limit = Short.None;

        if (p == null || piece == null)
        {
            return 0;
        }

        if (p.m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey())))
        {
            return int.MaxValue;
        }

        int seeds = int.MaxValue;
        Inventory inv = p.GetInventory();

        if (piece.m_resources != null && inv != null)
        {
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r?.m_resItem == null || r.m_amount <= 0)
                {
                    continue;
                }

                seeds = Mathf.Min(seeds, inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) / r.m_amount);
            }
        }

        // One seed set is held back for the plant the click itself places, because the game
        // already placed that one before Sow runs. Example: 5 seeds give 4 extra cells.
        int fromSeeds = seeds == int.MaxValue ? int.MaxValue : Mathf.Max(0, seeds - 1);

        float cost = BuildStamina(p);
        // In the same way, one stamina cost is held back for the clicked plant. Example: stamina
        // 50 and cost 10 give (50 - 10) / 10 = 4 extra cells. If the cost is zero or less, stamina
        // never limits.
        int fromStamina = cost > 0 ? Mathf.Max(0, Mathf.FloorToInt((p.GetStamina() - cost) / cost)) : int.MaxValue;

        // On a tie, seeds are reported as the limit. A limit of int.MaxValue from both means free
        // placement, and limit stays None.
        if (fromSeeds <= fromStamina)
        {
            if (fromSeeds != int.MaxValue)
            {
                limit = Short.Seeds;
            }

            return fromSeeds;
        }

        limit = Short.Stamina;
        return fromStamina;
    }

    private static void Sow(Player p, Piece piece, Plant plant, Vector3 centre, Quaternion rot)
    {
        // If the preview was drawn here within the last second, its frame, step and join are
        // reused, so the planted bed matches what the player saw.
        if (Shown(centre))
        {
            aimFrame = shownFrame;
            aimStep = shownStep;
            aimJoined = shownJoined;
        }
        else
        {
            Aim(centre, plant, out Vector3 unused);
        }

        bool free = p.m_noPlacementCost || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()));
        int sown = 0;
        int allowed = Affordable(p, piece, out Short limit);
        bool enough = false;

        // Cells are visited nearest first, so when seeds or stamina run out the cells closest to
        // the click get planted. Show uses the same order, so the preview matches.
        foreach (Vector3 cell in Nearest(Bed(centre, aimFrame, plant), centre))
        {
            if (!Ground(cell, out Vector3 ground))
            {
                continue;
            }

            Vector3 d = ground - centre;

            // This skips the clicked cell, which the game has already planted, and any cell that
            // already holds a plant.
            if (d.sqrMagnitude < 0.01f || Taken(ground, aimStep))
            {
                continue;
            }

            // The budget check comes after the skips, so empty or blocked cells do not use up the
            // allowance.
            if (sown >= allowed)
            {
                enough = true;
                break;
            }

            if (!free && !p.HaveRequirements(piece, Player.RequirementMode.CanBuild))
            {
                enough = true;
                limit = Short.Seeds;
                break;
            }

            if (!p.HaveStamina(BuildStamina(p)))
            {
                enough = true;
                limit = Short.Stamina;
                break;
            }

            if (plant.m_needCultivatedGround && !Cultivated(ground))
            {
                continue;
            }

            if (!Free(plant, ground) || !PrivateArea.CheckAccess(ground, 0, false, false))
            {
                continue;
            }

            QuietLog.Run(() =>
            {
                p.PlacePiece(piece, ground, rot, false, false);
                return;
            });

            if (!free)
            {
                p.ConsumeResources(piece.m_resources, 0, -1);
            }

            p.UseStamina(BuildStamina(p));

            if (p.m_buildPieces != null && p.m_buildPieces.m_skill != Skills.SkillType.None)
            {
                p.RaiseSkill(p.m_buildPieces.m_skill, 1);
            }

            sown++;
        }

        if (sown > 0)
        {
            // The count adds 1 for the plant placed by the click itself.
            QuietLog.Summary("[Грядка] " + Utils.GetPrefabName(piece.gameObject) + ": посажено " + (sown + 1));
        }

        if (enough && limit == Short.Stamina)
        {
            Hud.instance?.StaminaBarUppgradeFlash();
        }

        string text = string.Format(L.Id("ui.mass-plant.planted", "Planted: {0}"), sown + 1);

        if (enough && limit == Short.Seeds)
        {
            text = string.Format(L.Id("ui.mass-plant.planted-seeds", "Planted: {0} - out of seeds"), sown + 1);
        }
        else if (enough && limit == Short.Stamina)
        {
            text = string.Format(L.Id("ui.mass-plant.planted-stamina", "Planted: {0} - out of stamina"), sown + 1);
        }

        if (sown > 0 || enough)
        {
            p.Message(MessageHud.MessageType.Center, text);
        }

        // LastPlanted also counts the plant placed by the click.
        LastPlanted = sown + 1;
        LastShort = enough ? limit : Short.None;
    }

    private static void Preview(GameObject ghost, Plant plant)
    {
        Aim(ghost.transform.position, plant, out Vector3 centre);

        if (aimJoined && Ground(centre, out Vector3 ground))
        {
            ghost.transform.position = ground;
        }

        Remember(ghost.transform.position);
    }

    internal static Vector3 TestPreview(Vector3 at, Plant plant, out float angle)
    {
        Aim(at, plant, out Vector3 centre);
        Vector3 p = aimJoined && Ground(centre, out Vector3 ground) ? ground : at;
        Remember(p);
        angle = Mathf.Repeat(aimFrame.eulerAngles.y, 360f);
        return p;
    }

    internal static float TestStep => aimStep;

    internal static void TestShow(Player p, GameObject ghost, Plant plant)
    {
        Preview(ghost, plant);
        Show(p, ghost, plant);
    }

    private static void Show(Player p, GameObject ghost, Plant plant)
    {
        List<Vector3> all = new List<Vector3>(Bed(ghost.transform.position, aimFrame, plant));
        // The ghost itself stands on one cell, so one fewer copy is needed.
        int want = Mathf.Max(0, all.Count - 1);

        // The copies are rebuilt only when the plant or the bed size changes.
        if (ghostOf != ghost || ghostCount != want)
        {
            Clear();
            Build(ghost, want);
            ghostOf = ghost;
            ghostCount = want;
        }

        int used = 0;
        int allowed = Affordable(p, ghost.GetComponent<Piece>(), out Short limit);
        int sown = 0;
        ShownCells = 0;

        foreach (Vector3 cell in Nearest((IEnumerable<Vector3>)all, ghost.transform.position))
        {
            if ((cell - ghost.transform.position).sqrMagnitude < 0.01f)
            {
                continue;
            }

            if (used >= ghosts.Count)
            {
                break;
            }

            GameObject g = ghosts[used++];

            if (g == null)
            {
                continue;
            }

            // Occupied cells are hidden and do not count toward the budget.
            if (Ground(cell, out Vector3 at) && Taken(at, aimStep))
            {
                g.SetActive(false);
                continue;
            }

            // Cells beyond what seeds and stamina allow are hidden, which matches where Sow stops.
            if (sown >= allowed)
            {
                g.SetActive(false);
                continue;
            }

            bool placeable = Ground(cell, out Vector3 ground) && (!plant.m_needCultivatedGround || Cultivated(ground)) && Free(plant, ground) && PrivateArea.CheckAccess(ground, 0, false, false);

            if (placeable)
            {
                sown++;
                ShownCells++;
            }

            g.transform.position = placeable ? ground : cell;
            g.transform.rotation = ghost.transform.rotation;
            g.SetActive(true);
            g.GetComponent<Piece>()?.SetInvalidPlacementHeightlight(!placeable);
        }

        for (; used < ghosts.Count; used++)
        {
            if (ghosts[used] != null)
            {
                ghosts[used].SetActive(false);
            }
        }
    }

    private static void Build(GameObject from, int count)
    {
        if (holder == null)
        {
            holder = new GameObject("PT_BedGhostHolder");
            // Copies are made under an inactive holder so their scripts never wake before they are
            // stripped.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
        }

        for (int i = 0; i < count; i++)
        {
            GameObject g = UnityEngine.Object.Instantiate(from, holder.transform);
            g.name = "PT_BedGhost";

            // Every script except Piece is removed, along with the network view, so a copy is only
            // a visual and is not registered as a real object. Piece is kept for the invalid
            // placement highlight.
            foreach (MonoBehaviour mb in g.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb is Piece)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(mb);
            }

            foreach (ZNetView n in g.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(n);
            }

            foreach (Collider c in g.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are turned off so the copies do not show up in the overlap checks of
                // Free, Taken and Nearest.
                c.enabled = false;
            }

            g.SetActive(false);
            g.transform.SetParent(null, true);
            ghosts.Add(g);
        }
    }

    private static void Clear()
    {
        foreach (GameObject g in ghosts)
        {
            if (g != null)
            {
                UnityEngine.Object.Destroy(g);
            }
        }

        ghosts.Clear();
        ghostOf = null;
        ghostCount = 0;

        if (anchorBeam != null)
        {
            anchorBeam.gameObject.SetActive(false);
        }
    }

    private static bool Ground(Vector3 at, out Vector3 ground)
    {
        ground = at;

        // The ray starts 4 m above the cell and reaches 8 m below it. Ground steeper than 25°
        // counts as unusable.
        if (!Physics.Raycast(at + Vector3.up * 4f, Vector3.down, out RaycastHit h, 12f, LayerMask.GetMask("Default", "static_solid", "terrain", "vehicle")))
        {
            return false;
        }

        ground = h.point;
        return Vector3.Angle(h.normal, Vector3.up) < 25f;
    }

    private static bool Free(Plant plant, Vector3 at)
    {
        if (mask == 0)
        {
            mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
        }

        float r = Farming.Spacing(plant);
        int n = Physics.OverlapSphereNonAlloc(at, r, Plant.s_colliders, mask);

        for (int i = 0; i < n; i++)
        {
            Collider c = Plant.s_colliders[i];

            if (c == null)
            {
                continue;
            }

            Plant p = c.GetComponent<Plant>();

            // Any collider that is not a plant blocks, and so does a healthy plant. Unhealthy
            // plants do not block.
            if (p == null || p.GetStatus() == Plant.Status.Healthy)
            {
                return false;
            }
        }

        return true;
    }

    private static bool Cultivated(Vector3 at)
    {
        Heightmap h = Heightmap.FindHeightmap(at);
        return h != null && h.IsCultivated(at);
    }

    private static bool BuildingAnchor(Vector3 at, out Vector3 anchor, out Quaternion frame)
    {
        anchor = at;
        frame = aimFrame;
        float radius = 0.25f;
        bool found = false;
        buildingPoints.Clear();
        buildingPieces.Clear();

        try
        {
            Piece.GetSnapPoints(at, 2, buildingPoints, buildingPieces);

            foreach (Transform point in buildingPoints)
            {
                if (point == null)
                {
                    continue;
                }

                Piece piece = point.GetComponentInParent<Piece>();

                if (piece == null || piece.GetComponent<Plant>() != null || piece.m_nview == null || !piece.m_nview.IsValid())
                {
                    continue;
                }

                // radius holds a squared distance: 0.25 means 0.5 m. Each match tightens it, so
                // the nearest snap point wins.
                float d = (point.position - at).sqrMagnitude;

                if (d > radius)
                {
                    continue;
                }

                radius = d;
                found = true;
                anchor = point.position;
                anchor.y = at.y;
                frame = Quaternion.Euler(0, piece.transform.eulerAngles.y, 0);
            }

            return found;
        }
        finally
        {
            buildingPoints.Clear();
            buildingPieces.Clear();
        }
    }

    private static readonly HashSet<long> occupied = [];

    private static readonly List<Transform> buildingPoints = [];

    private static readonly List<Piece> buildingPieces = [];

    [HarmonyPatch(typeof(KeyHints), nameof(KeyHints.UpdateHints))]
    private static class BedHints
    {
        private static void Postfix(KeyHints __instance)
        {
            bool show = ControlsActive && __instance.m_buildHints.activeSelf && !Hud.IsPieceSelectionVisible() && !ZInput.IsGamepadActive();

            if (show && controls == null && __instance.m_cycleSnapKey != null)
            {
                controls = UnityEngine.Object.Instantiate(__instance.m_cycleSnapKey, __instance.m_buildHints.transform.parent);
                controls.name = "PT_BedControls";
                controls.raycastTarget = false;
                RectTransform r = controls.rectTransform;
                r.anchorMax = r.anchorMin = new Vector2(0.5f, 0);
                r.pivot = new Vector2(0.5f, 0);
                r.anchoredPosition = new Vector2(0, 18);
                r.sizeDelta = new Vector2(1250f, 95);
                controls.alignment = TextAlignmentOptions.Center;
                controls.fontSize = 18;
                controls.enableAutoSizing = false;
            }

            if (controls == null)
            {
                return;
            }

            controls.gameObject.SetActive(show);

            if (!show)
            {
                return;
            }

            // The game's own build hints are hidden while the bed controls are shown.
            __instance.m_buildHints.SetActive(false);

            string anchors = L.Id("ui.mass-plant.anchor." + snapPoint, new[]
            {
                "Centre",
                "Near left",
                "Near right",
                "Far right",
                "Far left"
            }[snapPoint]);
            string nav = Localization.instance.Localize("$KEY_TabLeft / $KEY_TabRight");
            controls.text = string.Format(L.Id("ui.mass-plant.controls", "{0}: anchor ({1})    Wheel: rotate    Shift+wheel: spacing ×{2}\nShift+{0}: rows / columns ({3} × {4})    Left click: plant    Right click: build menu"), nav, anchors, spacing.ToString("0.0"), Plugin.MassPlantWidth.Value, Plugin.MassPlantLength.Value);
        }
    }

    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static class Piece_SetCreator_Bed
    {
        private static void Postfix(Piece __instance)
        {
            // Only plants placed during a bed placement are tagged, and only by the owner of the
            // ZDO.
            if (!tagging || __instance == null || __instance.GetComponent<Plant>() == null)
            {
                return;
            }

            ZNetView n = __instance.m_nview;

            if (n == null || !n.IsValid() || !n.IsOwner())
            {
                return;
            }

            ZDO z = n.GetZDO();
            z.Set(KAngle, tagAngle);
            z.Set(KStep, tagStep);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class Player_PlacePiece
    {
        private static void Prefix(Player __instance, Piece piece, out int __state)
        {
            __state = int.MinValue;

            if (__instance != Player.m_localPlayer || piece == null || !Allowed || piece.GetComponent<Plant>() == null)
            {
                return;
            }

            __state = placeRotation(__instance);

            // Nested PlacePiece calls made by Sow keep the tag values set by the outer call.
            if (busy)
            {
                return;
            }

            // While tagging is on, SetCreator writes the bed's angle and step onto each new plant.
            // Bed() later reads them back, so another bed can join this one.
            tagging = true;
            tagAngle = Mathf.Repeat(aimFrame.eulerAngles.y, 360f);
            tagStep = aimStep;
        }

        /// <summary>
        /// The saved rotation is restored even if PlacePiece throws. Tagging is switched off only
        /// after the outermost call.
        /// </summary>
        private static void Finalizer(Player __instance, int __state)
        {
            if (__state != int.MinValue && __instance != null)
            {
                placeRotation(__instance) = __state;
            }

            if (!busy)
            {
                tagging = false;
            }
        }

        /// <summary>
        /// Restoring placeRotation here undoes any change made inside PlacePiece, so the turn set
        /// with the wheel survives the click.
        /// </summary>
        private static void Postfix(Player __instance, Piece piece, Vector3 pos, Quaternion rot, int __state)
        {
            if (__state != int.MinValue)
            {
                placeRotation(__instance) = __state;
            }

            // busy blocks re-entry: each PlacePiece made by Sow calls this postfix again, and
            // without the flag each one would sow another bed.
            if (busy || __instance != Player.m_localPlayer || piece == null || !Allowed)
            {
                return;
            }

            Plant plant = piece.GetComponent<Plant>();

            if (plant == null)
            {
                return;
            }

            busy = true;

            try
            {
                Sow(__instance, piece, plant, pos, rot);
            }
            finally
            {
                busy = false;
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static class Player_UpdatePlacementGhost
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            GameObject ghost = __instance.m_placementGhost;
            Plant plant = ghost != null ? ghost.GetComponent<Plant>() : null;

            if (!Allowed || plant == null || !ghost.activeSelf)
            {
                Clear();
                return;
            }

            TakeKeys();
            TakeWheel();
            Preview(ghost, plant);
            Show(__instance, ghost, plant);
            ShowAnchor(ghost.transform.position);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetupPlacementGhost))]
    private static class Player_SetupPlacementGhost
    {
        private static void Prefix()
        {
            Clear();
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDestroy))]
    private static class Player_OnDestroy
    {
        private static void Prefix()
        {
            Clear();
        }
    }

    private static void TakeWheel()
    {
        float raw = ZInput.GetMouseScrollWheel();

        // This falls back to Unity's raw scroll, scaled to match ZInput's units, when the game
        // reports nothing. Horizontal scroll counts when there is no vertical scroll.
        if (Mathf.Abs(raw) < 0.0001f)
        {
            Vector2 scroll = UnityEngine.Input.mouseScrollDelta;
            raw = (Mathf.Abs(scroll.y) > 0.0001f ? scroll.y : scroll.x) * 0.1f;
        }

        if (Mathf.Abs(raw) < 0.0001f)
        {
            return;
        }

        wheel += raw;
        int notches = 0;

        // Scroll builds up in steps of 0.1, so small trackpad deltas still add up to whole
        // notches.
        while (wheel >= SpacingStep)
        {
            wheel -= SpacingStep;
            notches++;
        }

        while (wheel <= -SpacingStep)
        {
            wheel += SpacingStep;
            notches--;
        }

        if (notches == 0)
        {
            return;
        }

        if (ShiftHeld)
        {
            float was = spacing;
            // The spacing is rounded to one decimal and kept between ×1 and ×3.
            spacing = Mathf.Clamp(Mathf.Round((spacing + notches * 0.1f) * 10f) / 10f, 1f, SpacingMax);

            if (!Mathf.Approximately(was, spacing))
            {
                Player me = Player.m_localPlayer;
                me?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.mass-plant.bed-spacing", "Bed spacing: ×{0}"), spacing.ToString("0.0")));
            }
        }
        else
        {
            Turn(notches);
        }
    }
}
