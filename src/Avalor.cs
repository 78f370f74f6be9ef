/*
 * Builds two weapon items by cloning existing sword prefabs through Jotunn, rescaling their
 * damage, stamina and durability, fitting a blade mesh from AvalorKitBundle over the donor model,
 * tinting lights and particles green, and adding a forge recipe. Register must run once the donor
 * prefabs and the forge prefab can be found, since missing donors or forge only log a warning and
 * skip that step. Two Harmony patches read the shared prefab names. One strips the blades from
 * crafting recipe lists so they are never offered for crafting. The other adds the health and
 * stamina bonus while the greatsword is the current weapon.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MistsofAvalor
{
    // ================================================================
    //  The two Avalorian blades.
    //
    //  Build once, register once: donor clone, scaled stats, an
    //  authored blade mesh fitted over the donor, a green tint and a
    //  repair-only forge recipe. DressWeaponWithAuthored() below is the
    //  single seam for the visual; everything else (durability, repair,
    //  stats, passive) stays independent of it.
    // ----------------------------------------------------------------
    public static class AvalorWeapons
    {
        /// <summary>
        /// These prefab names are what IsAvalorBlade and the vitality patch compare against, so
        /// renaming one changes which items are hidden and which grant the bonus.
        /// </summary>
        public const string GreatswordPrefab = "Avalor_Greatsword";
        public const string ShortswordPrefab = "Avalor_Shortsword";

        /// <summary>
        /// Names of the existing prefabs handed to CreateClonedPrefab; if either is absent the
        /// matching blade is skipped with a warning.
        /// </summary>
        private const string GreatswordDonor = "THSwordSlayerNature";
        private const string ShortswordDonor = "SwordNiedhoggNature";

        // Authored blade modules. The tip sign is used when the tip
        // direction cannot be measured from the mesh itself.
        private const string GreatswordModule = "greatsword";
        /// <summary>
        /// Keys passed to AvalorKitBundle.GetMesh and GetMaterial for the authored blade.
        /// </summary>
        private const string ShortswordModule = "shortsword";
        private const float GreatswordTipSign = 1f;     // base is the geometric low end
        private const float ShortswordTipSign = -1f;    // base is the geometric high end
        // Offset along the blade from the grip (positive = toward the
        // tip); 0 for both.
        private const float GreatswordGripShift = 0f;
        private const float ShortswordGripShift = 0f;

        // Vigour of the Conqueror: extra maximum health and stamina while
        // the greatsword is wielded.
        public const float BonusHealth  = 100f;
        public const float BonusStamina = 100f;

        // ------------------------------------------------------------
        //  Localisation
        // ------------------------------------------------------------
        // Names and descriptions of both blades and their wielders.
        public static void RegisterLocalization()
        {
            try
            {
                // The keys added here are the tokens set, with a leading $, as the item names and
                // descriptions in CreateGreatsword and CreateShortsword.
                CustomLocalization loc = LocalizationManager.Instance.GetLocalization();

                loc.AddTranslation("item_avalor_greatsword", "Avalorian Greatsword");
                loc.AddTranslation(
                    "item_avalor_greatsword_desc",
                    "Raised from the deeps of the labyrinth for the one who walked back out of it. "
                    + "Green fire still runs the runes, and the skulls of the hilt keep their own counsel.\n\n"
                    + "<color=#7CFC9E>Vigour of the Conqueror</color>\n"
                    + "<color=yellow>+" + Mathf.RoundToInt(BonusHealth).ToString() + "</color> maximum health\n"
                    + "<color=yellow>+" + Mathf.RoundToInt(BonusStamina).ToString() + "</color> maximum stamina\n"
                    + "<color=#A0A0A0>While the greatsword is wielded.</color>\n\n"
                    + "<color=#A0A0A0>Cannot be forged. Repaired at a forge.</color>");
                loc.AddTranslation("enemy_avalor_revenant", "Avalorian Revenant");
                loc.AddTranslation("enemy_avalor_warden", "The Avalorian Warden");

                loc.AddTranslation("item_avalor_shortsword", "Avalorian Shortsword");
                loc.AddTranslation(
                    "item_avalor_shortsword_desc",
                    "A wight's blade, quick and quiet, carried out of the mists by something that should not have "
                    + "had it. It drinks the dark and gives back a little green light.\n\n"
                    + "<color=#A0A0A0>Cannot be forged. Repaired at a forge.</color>");

                Jotunn.Logger.LogInfo("[Avalor] blade localization registered.");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("[Avalor] RegisterLocalization failed: " + e);
            }
        }

        /// <summary>
        /// Each Create method catches its own exceptions, so a failure building the greatsword
        /// still lets the shortsword be built.
        /// </summary>
        public static void Register()
        {
            CreateGreatsword();
            CreateShortsword();
        }

        private static void CreateGreatsword()
        {
            try
            {
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(
                    GreatswordPrefab, GreatswordDonor);
                // A null clone means the donor prefab was not found; returning here leaves no item
                // and no recipe registered for this blade.
                if (go == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor] donor 'THSwordSlayerNature' missing - greatsword not created.");
                    return;
                }
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor] greatsword donor has no ItemDrop.");
                    return;
                }

                // SharedData is edited in place on the clone, so every change below becomes part
                // of the registered item definition.
                ItemDrop.ItemData.SharedData sd = drop.m_itemData.m_shared;
                sd.m_name = "$item_avalor_greatsword";
                sd.m_description = "$item_avalor_greatsword_desc";
                // damage: physical channels ×1.12, then the elemental
                // share folds into spirit (see ElementalToSpirit)
                ScaleDamage(ref sd.m_damages, 1.12f);
                ScaleDamage(ref sd.m_damagesPerLevel, 1.12f);
                // Example: donor fire 20 and poison 5 make 25 elemental, which becomes 25 × 2.76 =
                // 69 spirit, with all four elemental channels zeroed.
                ElementalToSpirit(ref sd.m_damages, 2.76f);
                ElementalToSpirit(ref sd.m_damagesPerLevel, 2.76f);
                sd.m_attackForce = sd.m_attackForce * 1.2f;
                // Example: a donor durability of 200 becomes 250, and the per-level gain is raised
                // by the same factor.
                sd.m_maxDurability = sd.m_maxDurability * 1.25f;
                sd.m_durabilityPerLevel = sd.m_durabilityPerLevel * 1.25f;
                sd.m_maxQuality = 4;

                // Done before AddItem so the registered prefab already carries the fitted blade;
                // without the kit bundle, mesh or material it keeps the donor visuals.
                DressWeaponWithAuthored(go, GreatswordModule, GreatswordTipSign, GreatswordGripShift);
                TintWeaponGreen(go);

                ItemManager.Instance.AddItem(new CustomItem(go, false));

                AddRepairOnlyRecipe(GreatswordPrefab, drop);

                Jotunn.Logger.LogInfo("[Avalor] Avalor_Greatsword registered (donor THSwordSlayerNature).");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("[Avalor] CreateGreatsword failed: " + e);
            }
        }

        private static void CreateShortsword()
        {
            try
            {
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(
                    ShortswordPrefab, ShortswordDonor);
                if (go == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor] donor 'SwordNiedhoggNature' missing - shortsword not created.");
                    return;
                }
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor] shortsword donor has no ItemDrop.");
                    return;
                }

                ItemDrop.ItemData.SharedData sd = drop.m_itemData.m_shared;
                sd.m_name = "$item_avalor_shortsword";
                sd.m_description = "$item_avalor_shortsword_desc";
                // damage: physical channels ×0.96, then the element
                // folds into spirit (see above).
                ScaleDamage(ref sd.m_damages, 0.96f);
                ScaleDamage(ref sd.m_damagesPerLevel, 0.96f);
                ElementalToSpirit(ref sd.m_damages, 2.04f);
                ElementalToSpirit(ref sd.m_damagesPerLevel, 2.04f);

                // a knife should feel quicker than a sword, not
                // stronger: the primary and secondary attacks cost
                // 15 % less stamina
                if (sd.m_attack != null)
                {
                    sd.m_attack.m_attackStamina *= 0.85f;
                }
                if (sd.m_secondaryAttack != null)
                {
                    sd.m_secondaryAttack.m_attackStamina *= 0.85f;
                }

                // Backstab ×1.5.
                sd.m_backstabBonus *= 1.5f;
                sd.m_maxQuality = 3;

                DressWeaponWithAuthored(go, ShortswordModule, ShortswordTipSign, ShortswordGripShift);

                TintWeaponGreen(go);

                ItemManager.Instance.AddItem(new CustomItem(go, false));

                AddRepairOnlyRecipe(ShortswordPrefab, drop);

                Jotunn.Logger.LogInfo("[Avalor] Avalor_Shortsword registered (donor SwordNiedhoggNature).");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("[Avalor] CreateShortsword failed: " + e);
            }
        }

        // 'The forge can mend it, but nothing may be struck anew': the
        // only ingredient is the blade itself (not recovered), with the
        // forge as both crafting and repair station.
        private static void AddRepairOnlyRecipe(string prefabName, ItemDrop drop)
        {
            try
            {
                // The forge is found by prefab name; without its CraftingStation the blade gets no
                // recipe and so no repair station.
                GameObject forgePrefab = PrefabManager.Instance.GetPrefab("forge");
                CraftingStation station = forgePrefab != null ? forgePrefab.GetComponent<CraftingStation>() : null;
                if (station == null)
                {
                    Jotunn.Logger.LogWarning("[Avalor] forge station not found - " + prefabName + " will not be repairable.");
                    return;
                }

                // The forge serves as both crafting and repair station; actual crafting is kept
                // out of view by Avalor_HideBladeRecipes_Patch, which drops these recipes from the
                // lists.
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + prefabName;
                recipe.m_item = drop;
                recipe.m_amount = 1;
                recipe.m_enabled = true;
                recipe.m_craftingStation = station;
                recipe.m_repairStation = station;
                recipe.m_minStationLevel = 1;
                // The single requirement is the blade itself, one per level, with recovery off, so
                // the recipe cannot produce a blade without first consuming one.
                recipe.m_resources = new Piece.Requirement[]
                {
                    new Piece.Requirement()
                    {
                        m_resItem = drop,
                        m_amount = 1,
                        m_amountPerLevel = 1,
                        m_recover = false,
                    }
                };

                ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false));
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogError("[Avalor] AddRepairOnlyRecipe(" + prefabName + ") failed: " + e);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match against the two prefab names; any other name, including
        /// null, returns false.
        /// </summary>
        public static bool IsAvalorBlade(string prefabName)
        {
            return prefabName == GreatswordPrefab || prefabName == ShortswordPrefab;
        }

        /// <summary>
        /// Touches only the generic, slash, pierce and blunt channels; elemental, spirit and the
        /// remaining channels keep their donor values.
        /// </summary>
        private static void ScaleDamage(ref HitData.DamageTypes d, float f)
        {
            d.m_damage *= f;
            d.m_slash *= f;
            d.m_pierce *= f;
            d.m_blunt *= f;
        }

        // Re-type the elemental share as spirit, scaled by f.
        private static void ElementalToSpirit(ref HitData.DamageTypes d, float f)
        {
            float elemental = d.m_fire + d.m_frost + d.m_lightning + d.m_poison;
            // A donor with no elemental damage is left unchanged, so its spirit value is not
            // rescaled.
            if (elemental <= 0f)
            {
                return;
            }
            d.m_fire = 0f;
            d.m_frost = 0f;
            d.m_lightning = 0f;
            d.m_poison = 0f;
            d.m_spirit += elemental * f;
        }

        // Hides the donor's meshes and fits the authored blade onto every
        // donor host: the blade's base sits at the end of the donor mesh
        // nearest the host origin, aimed along the donor's long axis and
        // scaled to the donor's length. Without the kit bundle, or without
        // the module's mesh and material, the donor stays as it is.
        private static void DressWeaponWithAuthored(GameObject weapon, string module, float tipSignFallback, float gripShift)
        {
            // Each check returns before anything is hidden, so a missing bundle, mesh or material
            // leaves the donor fully visible instead of leaving an invisible weapon.
            if (weapon == null || !AvalorKitBundle.Available)
            {
                return;
            }
            Mesh bladeMesh = AvalorKitBundle.GetMesh(module);
            if (bladeMesh == null)
            {
                return;
            }
            Material bladeMaterial = AvalorKitBundle.GetMaterial(module);
            if (bladeMaterial == null)
            {
                return;
            }

            // one host per parent transform: the largest donor mesh under it
            Dictionary<Transform, MeshFilter> hosts = new Dictionary<Transform, MeshFilter>();
            // Inactive children are included. A filter whose parent is missing or lies outside the
            // weapon is grouped under the weapon root.
            foreach (MeshFilter filter in weapon.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }
                Transform host = filter.transform.parent;
                if (host == null || !host.IsChildOf(weapon.transform))
                {
                    host = weapon.transform;
                }
                MeshFilter existing;
                // A later mesh replaces the stored one only when its bounds diagonal is strictly
                // larger, so on a tie the first mesh found stays the host's donor.
                if (hosts.TryGetValue(host, out existing)
                    && !(filter.sharedMesh.bounds.size.magnitude > existing.sharedMesh.bounds.size.magnitude))
                {
                    continue;
                }
                hosts[host] = filter;
            }
            if (hosts.Count == 0)
            {
                return;
            }

            Bounds bladeBounds = bladeMesh.bounds;
            // The blade is assumed to run along its longest bounds axis; for a size of (0.1, 1.2,
            // 0.05) that is Y.
            int longAxis = LongestAxis(bladeBounds.size);
            float tipSign = MeasureTipSign(bladeMesh, longAxis, tipSignFallback);
            Vector3 bladeForward = AxisVector(longAxis) * tipSign;
            Vector3 bladeUp = AxisVector(SecondAxis(bladeBounds.size, longAxis));
            // With tipSign +1 the base is the low end of the long axis (centre minus extent); with
            // -1 it is the high end.
            Vector3 bladeBase = bladeBounds.center - AxisVector(longAxis) * (bladeBounds.extents[longAxis] * tipSign);

            // Renderers are disabled before any authored blade is added, so the new blades' own
            // renderers stay enabled.
            foreach (MeshRenderer renderer in weapon.GetComponentsInChildren<MeshRenderer>(true))
            {
                renderer.enabled = false;
            }

            foreach (KeyValuePair<Transform, MeshFilter> pair in hosts)
            {
                Transform host = pair.Key;
                MeshFilter donor = pair.Value;
                // Maps points from the donor mesh's local space into the host's local space, since
                // the new blade is parented to the host.
                Matrix4x4 toHost = host.worldToLocalMatrix * donor.transform.localToWorldMatrix;
                Bounds donorBounds = donor.sharedMesh.bounds;
                int donorAxis = LongestAxis(donorBounds.size);
                Vector3 centre = toHost.MultiplyPoint3x4(donorBounds.center);
                Vector3 halfLength = toHost.MultiplyVector(AxisVector(donorAxis) * donorBounds.extents[donorAxis]);
                Vector3 endA = centre + halfLength;
                Vector3 endB = centre - halfLength;
                // The donor end nearer the host origin is taken as the grip and the far end as the
                // tip; span runs from grip to tip.
                bool endAIsNear = endA.sqrMagnitude <= endB.sqrMagnitude;
                Vector3 grip = endAIsNear ? endA : endB;
                Vector3 span = (endAIsNear ? endB : endA) - grip;
                // A donor with almost no length gives no usable direction, so that host is
                // skipped.
                if (span.sqrMagnitude < 1e-08f)
                {
                    continue;
                }

                Vector3 direction = span.normalized;
                int donorSecondAxis = SecondAxis(donorBounds.size, donorAxis);
                // The donor's second-longest axis, flattened perpendicular to the blade direction,
                // sets the roll so the flat of the new blade lines up with the donor's flat.
                Vector3 up = Vector3.ProjectOnPlane(toHost.MultiplyVector(AxisVector(donorSecondAxis)), direction);
                // Uniform scale that makes blade length equal donor length: a 1.2 span over a 0.6
                // blade gives 2. The 0.001 floor keeps a flat mesh from dividing by zero.
                float scale = span.magnitude / Mathf.Max(0.001f, bladeBounds.size[longAxis]);
                Quaternion rotation;
                // The first rotation maps the blade's own forward and up onto the donor's
                // direction and up; when up collapses onto the direction, FromToRotation aims the
                // blade but leaves its roll unset.
                if (up.sqrMagnitude > 1e-06f)
                {
                    rotation = Quaternion.LookRotation(direction, up.normalized)
                        * Quaternion.Inverse(Quaternion.LookRotation(bladeForward, bladeUp));
                }
                else
                {
                    rotation = Quaternion.FromToRotation(bladeForward, direction);
                }

                GameObject blade = new GameObject("AvalorAuthoredBlade");
                blade.transform.SetParent(host, false);
                blade.transform.localRotation = rotation;
                blade.transform.localScale = Vector3.one * scale;
                // Subtracting the rotated, scaled base moves the blade's base onto the grip point;
                // gripShift then slides it along the blade toward the tip.
                blade.transform.localPosition = grip - rotation * (bladeBase * scale) + direction * gripShift;
                blade.AddComponent<MeshFilter>().sharedMesh = bladeMesh;
                blade.AddComponent<MeshRenderer>().sharedMaterial = bladeMaterial;
            }

            // Logs when the debug setting is on or has not been bound yet.
            if (MistsofAvalorPlugin.DebugLogging == null || MistsofAvalorPlugin.DebugLogging.Value)
            {
                Jotunn.Logger.LogInfo(
                    string.Format("[Avalor] authored blade '{0}' fitted to {1} host(s): ", module, hosts.Count)
                    + string.Format("long axis {0}, tip sign {1:+0;-0} ", "XYZ"[longAxis], tipSign)
                    + "(" + (bladeMesh.isReadable ? "measured from vertices" : "from the model render") + ").");
            }
        }

        // The wider half of the blade along its long axis is the hilt
        // side; the tip points the other way. Falls back when the mesh is
        // unreadable, too small, or both halves are about equally wide.
        private static float MeasureTipSign(Mesh mesh, int longAxis, float fallback)
        {
            try
            {
                if (!mesh.isReadable)
                {
                    return fallback;
                }
                Vector3[] vertices = mesh.vertices;
                // Fewer than 32 vertices is treated as too few to tell the two halves apart.
                if (vertices == null || vertices.Length < 32)
                {
                    return fallback;
                }
                Vector3 centre = mesh.bounds.center;
                int axisA, axisB;
                OtherAxes(longAxis, out axisA, out axisB);

                double upperSum = 0d;
                double lowerSum = 0d;
                int upperCount = 0;
                int lowerCount = 0;
                // Each vertex's distance from the long axis is summed into the half it lies in;
                // vertices exactly at the centre count as the upper half.
                for (int i = 0; i < vertices.Length; i++)
                {
                    float da = vertices[i][axisA] - centre[axisA];
                    float db = vertices[i][axisB] - centre[axisB];
                    float radius = Mathf.Sqrt(da * da + db * db);
                    if (vertices[i][longAxis] >= centre[longAxis])
                    {
                        upperSum += radius;
                        upperCount++;
                    }
                    else
                    {
                        lowerSum += radius;
                        lowerCount++;
                    }
                }
                if (upperCount == 0 || lowerCount == 0)
                {
                    return fallback;
                }
                double upperMean = upperSum / upperCount;
                double lowerMean = lowerSum / lowerCount;
                // The halves must differ by at least 2 % of the blade length; for a 1.0 long blade
                // that is 0.02, and closer means are treated as equal.
                if (Mathf.Abs((float)(upperMean - lowerMean)) < 0.02f * mesh.bounds.size[longAxis])
                {
                    return fallback;
                }
                // A wider upper half means the hilt is at the high end, so the tip points toward
                // negative values along the axis.
                return upperMean > lowerMean ? -1f : 1f;
            }
            catch
            {
                return fallback;
            }
        }

        // Lights and particles take the Avalor green; flicker and light
        // LOD components are removed so the light stays on.
        private static void TintWeaponGreen(GameObject weapon)
        {
            Color green = AvalorCryptEnvZone.AvalorGreen;
            // Flicker and light LOD components are destroyed first; left in place they would keep
            // changing the light after it is set to the steady green below.
            foreach (LightFlicker flicker in weapon.GetComponentsInChildren<LightFlicker>(true))
            {
                UnityEngine.Object.DestroyImmediate(flicker);
            }
            foreach (LightLod lod in weapon.GetComponentsInChildren<LightLod>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }
            foreach (Light light in weapon.GetComponentsInChildren<Light>(true))
            {
                light.color = green;
                light.enabled = true;
            }
            foreach (ParticleSystem system in weapon.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                ParticleSystem.MinMaxGradient start = main.startColor;
                // Two-colour start colours have both ends recoloured; any other mode gets a single
                // recoloured colour in place of its previous setting.
                if (start.mode == ParticleSystemGradientMode.TwoColors)
                {
                    main.startColor = new ParticleSystem.MinMaxGradient(Recolor(start.colorMin, green), Recolor(start.colorMax, green));
                }
                else
                {
                    main.startColor = Recolor(start.color, green);
                }
            }
        }

        private static Color Recolor(Color src, Color green)
        {
            // The source grayscale becomes the green's brightness, floored at 0.15 so dark sources
            // still show; a source with grayscale 0.5 gives half-bright green. Alpha is reset
            // because Color multiplication scales it too.
            float brightness = Mathf.Max(0.15f, src.grayscale);
            Color result = green * brightness;
            result.a = src.a;
            return result;
        }

        private static int LongestAxis(Vector3 s)
        {
            // Ties go to X over Y and Z, then Y over Z.
            if (s.x >= s.y && s.x >= s.z)
            {
                return 0;
            }
            return s.y >= s.z ? 1 : 2;
        }

        private static void OtherAxes(int main, out int a, out int b)
        {
            // Gives the two remaining axes in cyclic order; main 1 yields 2 and 0.
            a = (main + 1) % 3;
            b = (main + 2) % 3;
        }

        private static int SecondAxis(Vector3 s, int main)
        {
            int a, b;
            OtherAxes(main, out a, out b);
            // On equal sizes the first of the cyclic pair is chosen.
            return s[a] >= s[b] ? a : b;
        }

        private static Vector3 AxisVector(int i)
        {
            switch (i)
            {
                case 0:
                    return Vector3.right;
                case 1:
                    return Vector3.up;
                default:
                    return Vector3.forward;
            }
        }
    }

    // ================================================================
    //  The blades leave the recipe lists. Their recipes only exist so
    //  the forge can repair them; the player should not see an item in
    //  a crafting menu that cannot be made. The filter keys on the
    //  blades' prefab names.
    // ================================================================
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    public static class Avalor_HideBladeRecipes_Patch
    {
        public static void Prefix(System.Collections.Generic.List<Recipe> recipes)
        {
            try
            {
                if (recipes == null)
                {
                    return;
                }

                // Removing from the list passed in means the original method builds its list
                // without the blades. Recipes are matched on the item prefab's name.
                recipes.RemoveAll(r =>
                    r != null
                    && r.m_item != null
                    && AvalorWeapons.IsAvalorBlade(r.m_item.gameObject.name));
            }
            catch (Exception e)
            {
                // Exceptions are caught so the recipe list still updates, just without the filter.
                Jotunn.Logger.LogError("[Avalor] blade recipe hide patch threw: " + e.Message);
            }
        }
    }

    // ================================================================
    //  Vigour of the Conqueror — the greatsword's announced reward.
    //  Adds the bonus health and stamina to the food totals while the
    //  greatsword is the current weapon.
    // ================================================================
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class Avalor_GreatswordVitality_Patch
    {
        public static void Postfix(Player __instance, ref float hp, ref float stamina)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }

                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                if (weapon == null || weapon.m_dropPrefab == null)
                {
                    return;
                }

                // match the item's prefab, not its display name
                if (weapon.m_dropPrefab.name
                    != AvalorWeapons.GreatswordPrefab)
                {
                    return;
                }

                // Added through the ref parameters after the original method computes the totals,
                // so it stacks on top of food. The shortsword grants nothing here.
                hp += AvalorWeapons.BonusHealth;
                stamina += AvalorWeapons.BonusStamina;
            }
            catch (Exception e)
            {
                // Only the message is logged; the totals keep whatever values they had when the
                // exception was thrown.
                Jotunn.Logger.LogError(
                    "[Avalor] greatsword vitality patch threw (stats unchanged this tick): "
                    + e.Message);
            }
        }
    }
}
