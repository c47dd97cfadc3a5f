// Stand-in for the game's character content, built in code: the Character, MushroomZombie and ScoutmasterGhostOrbiter prefabs, the cosmetics, the ascents and their text.
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace StandIn
{
    public static partial class GameContent
    {
        private static Shader CharacterShader => Shader.Find("W/Character");

        static partial void LoadCharacters()
        {
            Material[] sashMaterials = Enumerable.Range(0, 10).Select(i => new Material(CharacterShader) { name = "M_Sash " + i }).ToArray();
            Host.RegisterResource("Character", BuildCharacter("Character", false, sashMaterials));
            Host.RegisterResource("MushroomZombie", BuildCharacter("MushroomZombie", true, sashMaterials));
            Host.RegisterResource("ScoutmasterGhostOrbiter", BuildGhostOrbiter());
            LoadCosmeticsAndAscents();
        }

        private static T Part<T>(Transform parent, string name, Vector3 localPosition = default) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.AddComponent<T>();
        }

        private static T Drawn<T>(Transform parent, string name) where T : Renderer
        {
            T r = Part<T>(parent, name);
            r.sharedMaterial = new Material(CharacterShader) { name = "M_" + name };
            return r;
        }

        // One scout: the ragdoll (hip with head and legs), "Rig" that faces where the scout looks, the model
        // under "Scout", the backpack visuals, the poof, and the face that looks back.
        private static GameObject BuildCharacter(string name, bool zombie, Material[] sashMaterials)
        {
            GameObject root = Host.NewPrefab(name);
            root.AddComponent<PhotonView>();
            root.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = "AC_Scout",
                animationClips = Enumerable.Range(1, 8).Select(i => new AnimationClip { name = "A_Scout_Idle" + i, length = 2f }).ToArray(),
            };
            Character character = root.AddComponent<Character>();
            character.isBot = zombie;
            foreach (System.Type t in new[] { typeof(CharacterData), typeof(CharacterItems), typeof(CharacterAnimations), typeof(CharacterBackpackHandler),
                         typeof(CharacterAfflictions), typeof(CharacterRagdoll), typeof(CharacterInteractible), typeof(PointPinger), typeof(Player) })
                root.AddComponent(t);
            var customization = root.AddComponent<CharacterCustomization>();
            customization.ignorePlayerCosmetics = zombie;
            root.GetComponent<CharacterInteractible>().character = character;
            if (zombie) root.AddComponent<MushroomZombie>();

            Part<Transform>(root.transform, "Rig");
            Bodypart hip = Part<Bodypart>(root.transform, "Hip", new Vector3(0f, 1f, 0f));
            var body = hip.gameObject.AddComponent<CapsuleCollider>();
            body.radius = 0.3f;
            body.height = 1.8f;
            foreach (var (type, pos) in new[] { (BodypartType.Head, new Vector3(0f, 0.7f, 0f)), (BodypartType.Leg_L, new Vector3(-0.15f, -0.5f, 0f)), (BodypartType.Leg_R, new Vector3(0.15f, -0.5f, 0f)) })
                Part<Bodypart>(hip.transform, type.ToString(), pos).partType = type;
            foreach (Bodypart part in hip.GetComponentsInChildren<Bodypart>(true))
            {
                part.gameObject.AddComponent<Rigidbody>();
                part.gameObject.layer = LayerMask.NameToLayer("Character");
            }

            CustomizationRefs refs = Part<CustomizationRefs>(root.transform, "Scout");
            customization.refs = refs;
            refs.mainRenderer = Drawn<SkinnedMeshRenderer>(refs.transform, "Body");
            refs.PlayerRenderers = new Renderer[] { refs.mainRenderer };
            refs.shorts = Drawn<SkinnedMeshRenderer>(refs.transform, "Shorts");
            refs.skirt = Drawn<SkinnedMeshRenderer>(refs.transform, "Skirt");
            refs.sashRenderer = Drawn<SkinnedMeshRenderer>(refs.transform, "Sash");
            refs.sashRenderer.sharedMaterial = sashMaterials[0];
            refs.sashAscentMaterials = sashMaterials;
            refs.medalRenderer = Drawn<MeshRenderer>(refs.transform, "Medal");
            refs.EyeRenderers = new Renderer[] { Drawn<MeshRenderer>(refs.transform, "Eyes") };
            refs.playerHats = new Renderer[] { Drawn<MeshRenderer>(refs.transform, "Hat") };
            Transform accessories = new GameObject("Accessories").transform;
            accessories.SetParent(Part<Transform>(refs.transform, "Face"), false);
            refs.accessoryRenderer = Drawn<MeshRenderer>(accessories, "Accessory");
            refs.skeletonRenderer = Drawn<MeshRenderer>(refs.transform, "Skeleton");
            refs.mushroomRenderer = Drawn<MeshRenderer>(refs.transform, "Mushroom");
            refs.skeletonRenderer.enabled = refs.mushroomRenderer.enabled = false;
            Part<BadgeUnlocker>(refs.transform, "Badges");

            root.GetComponent<CharacterBackpackHandler>().backpackVisuals = Part<BackpackOnBackVisuals>(root.transform, "BackpackVisuals", new Vector3(0f, 1.2f, -0.3f));
            Part<ParticleSystem>(root.transform, "Poof");
            IsLookedAt look = Part<IsLookedAt>(root.transform, "IsLookedAt", new Vector3(0f, 1.7f, 0f));
            look.mouth = Part<AnimatedMouth>(look.transform, "Mouth");
            look.gameObject.SetActive(false);
            return root;
        }

        // The ghost the Scoutmaster is drawn with: its body mesh material and its face.
        private static GameObject BuildGhostOrbiter()
        {
            GameObject root = Host.NewPrefab("ScoutmasterGhostOrbiter");
            Transform ghost = root.transform;
            foreach (string step in new[] { "Pivot", "Soul", "Scoutmaster Ghost" }) ghost = Part<Transform>(ghost, step);
            var material = new Material(Shader.Find("W/ScoutmasterGhost")) { name = "M_ScoutmasterGhost" };
            material.SetFloat("_NoiseStr", 1f);
            material.SetTexture("_MainTex", null);
            Part<MeshRenderer>(ghost, "Mesh").sharedMaterial = material;
            Part<MeshRenderer>(ghost, "Face").sharedMaterial = material;
            return root;
        }

        private static void Lines(string key, string text) => LocalizedText.mainTable.TryAdd(key, Enumerable.Repeat(text, 15).ToList());

        private static CustomizationOption[] Options(Customization.Type type, int count, System.Action<int, CustomizationOption> setup = null) =>
            Enumerable.Range(0, count).Select(i =>
            {
                var option = ScriptableObject.CreateInstance<CustomizationOption>();
                option.name = type + " " + i;
                option.type = type;
                option.texture = new Texture2D(2, 2) { name = "T_" + type + " " + i };
                setup?.Invoke(i, option);
                return option;
            }).ToArray();

        // The cosmetics catalogue, the achievement stats, the ascents -1 to 8 after two lower entries, and their text.
        private static void LoadCosmeticsAndAscents()
        {
            var holder = new GameObject("Game Singletons");
            Customization c = holder.AddComponent<Customization>();
            c.skins = Options(Customization.Type.Skin, 8, (i, o) => o.color = new Color(0.3f + i * 0.08f, 0.6f, 0.9f - i * 0.1f, 1f));
            c.accessories = Options(Customization.Type.Accessory, 8);
            c.eyes = Options(Customization.Type.Eyes, 16);
            c.mouths = Options(Customization.Type.Mouth, 4);
            c.fits = Options(Customization.Type.Fit, 32, (i, o) =>
            {
                o.isSkirt = i % 4 == 3;
                if (i == 20) o.requiredAchievement = ACHIEVEMENTTYPE.DELIVERYBOY;
                if (i == 21) { o.requiredAchievement = ACHIEVEMENTTYPE.DELIVERYBOY; o.isSkirt = true; }
            });
            c.hats = Options(Customization.Type.Hat, 40, (i, o) =>
            {
                if (i == 30) o.requiredAchievement = ACHIEVEMENTTYPE.CRIMINAL;
                if (i == 39) { o.requiresAscent = true; o.requiredAscent = 8; }
            });
            c.goatHat = c.hats[39];
            // A plain sash, one for each ascent 1 to 8, and one won by an achievement.
            c.sashes = Options(Customization.Type.Sash, 10, (i, o) =>
            {
                o.requiresAscent = i is >= 1 and <= 8;
                o.requiredAscent = o.requiresAscent ? i : 0;
                if (i == 9) o.requiredAchievement = ACHIEVEMENTTYPE.CRIMINAL;
            });
            holder.AddComponent<AchievementManager>();

            var ascents = ScriptableObject.CreateInstance<AscentData>();
            for (int i = 0; i < 11; i++)
            {
                string title = "ASCENT " + (i - 2);
                ascents.ascents.Add(new AscentData.AscentInstanceData
                {
                    title = title, titleReward = title + " SCOUT", description = "DESC_" + title,
                    sashSprite = Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), new Vector2(0.5f, 0.5f)),
                    color = new Color(i / 10f, 0.5f, 1f - i / 10f, 1f),
                });
                Lines(title, title);
                Lines("DESC_" + title, "THE RULES OF " + title + ".");
                Lines(title + " SCOUT", title + " SCOUT");
            }
            Lines("ANDALLOTHER", "AND ALL THE RULES BEFORE IT.");
        }
    }
}
