// The scenes the scripts expect, built as Unity loads them: objects, components, children and inspector fields (set before Awake); art is blank placeholders.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;

namespace SpaceCom.Host
{
    public static class Scenes
    {
        public static void Register()
        {
            Engine.RegisterScene("MainMenu", BuildFirst);
            Engine.RegisterScene("TheGame", BuildGame);
            Engine.RegisterScene("Empty", BuildEmpty);
        }

        // ---- the first scene: the menus and the managers kept for the whole run ----
        static void BuildFirst()
        {
            var camera = MainCamera();

            var recycler = Inactive("Recycler").AddComponent<Recycler>();
            recycler.systemPrefab = SystemPrefab();
            recycler.warpLinePrefab = Prefab("WarpLine", typeof(WarpBetween));
            recycler.fleetGroupPrefab = FleetGroupPrefab();
            recycler.transportFleetPrefab = Prefab("TransportFleet", typeof(TransportVisualization));
            Child(recycler.transportFleetPrefab, "Icon", typeof(tk2dSprite));
            recycler.planetSystemSelectionPrefab = Prefab("PlanetSystemSelection", typeof(tk2dSprite));
            recycler.planetSystemHoverPrefab = Prefab("PlanetSystemHover", typeof(tk2dSprite));
            recycler.fleetGroupSelectorPrefab = Prefab("FleetGroupSelector", typeof(tk2dSprite));
            recycler.fleetGroupHoverPrefab = Prefab("FleetGroupHover", typeof(tk2dSprite));
            recycler.soundRecyclable = Prefab("Sound", typeof(AudioSource), typeof(SoundEventComponent));
            recycler.soundRecyclable.GetComponent<SoundEventComponent>().Source = recycler.soundRecyclable.GetComponent<AudioSource>();
            recycler.musicRecyclable = Prefab("Music", typeof(AudioSource), typeof(MusicEventComponent));
            recycler.musicRecyclable.GetComponent<MusicEventComponent>().Source = recycler.musicRecyclable.GetComponent<AudioSource>();

            // Music tracks play for minutes, not for the placeholder clip's two seconds.
            foreach (Match track in Regex.Matches(((TextAsset)Resources.Load("sounds")).text, "\"(Music/[^\"]+)\""))
                Engine.AddResource(track.Groups[1].Value, Engine.CreateAudioClip(track.Groups[1].Value, 180));

            var managers = Inactive("Managers");
            managers.AddComponent<DontDestroyOnLoad>();
            var maps = managers.AddComponent<MapStorage>();
            maps.standardMaps = Maps("Standard", false);
            maps.missionMaps = Maps("Missions", true);
            managers.AddComponent<SoundsManager>();
            Art(managers.AddComponent<TooltipSystem>());

            var services = Inactive("SCServiceManager");
            services.AddComponent<SCServiceManager>();

            var ui = Inactive("GameUI");
            // a rank badge for each AI difficulty (trivial to expert); the credits name no brandings
            var gameUI = Art(ui.AddComponent<GameUI>(), ("ranks", 5), ("speedArrows", 3), ("creditsBrandings", 0));
            gameUI.logo = Texture("logo", 400, 120);
            gameUI.mainMenuFluffText = (TextAsset)Resources.Load("fluff");
            gameUI.mainMenuCreditsText = (TextAsset)Resources.Load("credits");
            gameUI.starPrefabs = new[] { StarPrefab("Stars A"), StarPrefab("Stars B") };
            ui.AddComponent<CursorController>();

            Activate(camera, recycler.gameObject, managers, services, ui);
        }

        // ---- "TheGame": the map, its view and the in-game panels ----
        static void BuildGame()
        {
            var camera = MainCamera();
            // The GUI camera draws the name plates and replacement icons in screen pixels, away from the map.
            var guiCamera = Inactive("GuiCamera");
            guiCamera.transform.position = new Vector3(100000, 0, -10);
            var gui = guiCamera.AddComponent<Camera>();
            gui.orthographicSize = Screen.height / 2f;
            gui.depth = 1;

            var world = Inactive("#World");
            var zoomed = Child(world, "#ZoomInfluencedRenderers");
            Child(zoomed, "Nebula", typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null) { name = "Nebula" };

            var view = Inactive("GalaxyAtWar");
            var visualizator = Art(view.AddComponent<GalaxyAtWarVisualizator>(),
                ("fleetPanel_healthBars_Battle", GalaxyAtWarRules.BattleFleetMaximumCondition + 1),
                ("fleetPanel_healthBars_Invasion", GalaxyAtWarRules.InvasionFleetMaximumCondition + 1),
                ("fleetPanel_healthBars_Siege", GalaxyAtWarRules.SiegeFleetMaximumCondition + 1),
                ("fleetPanel_chargeBars", (int)GalaxyAtWarRules.StandardFleetChargeLevelRequiredToShoot + 1),
                ("fleetPanel_attritionBars", (int)GalaxyAtWarRules.FleetMaxAttritionLevel + 1),
                ("fleetPanel_ranks", GalaxyAtWarRules.FleetMaxRank), ("fleetPanel_ranksSmall", GalaxyAtWarRules.FleetMaxRank),
                ("fleetVariant_Icons", 8), ("infrastructureVariant_Icons", GalaxyAtWarRules.PlanetSystemMaximumClassLevel),
                ("speedArrows", 3), ("planetSystemFluffTextures", 4));
            visualizator.GuiCamera = gui;
            Art(view.AddComponent<GalaxyAtWarTacticalView>());

            var panels = Inactive("Panels");
            panels.AddComponent<ObjectivesUI>();
            panels.AddComponent<Notifications>();
            panels.AddComponent<TutorialPopup>();
            // A MonoSingleton released when a game ends, as the in-game panels are: it comes with each game.
            panels.AddComponent<AnalyticsManager>();

            Activate(camera, guiCamera, world, view, panels);
        }

        static void BuildEmpty() => Activate(MainCamera());

        // ---- the prefabs of the Recycler ----
        static GameObject SystemPrefab()
        {
            var system = Prefab("PlanetSystem", typeof(PlanetSystemVisualization), typeof(SphereCollider));
            foreach (var name in new[] { "BattleMarker", "GUI_Replacement", "Star", "Orbit1", "Orbit2", "Orbit3", "Orbit4" })
                Child(system, name, typeof(tk2dSprite));
            var plate = Child(system, "SystemPlate");
            Child(plate, "Name", typeof(tk2dTextMesh));
            Child(plate, "Function", typeof(tk2dSprite));
            Child(plate, "Hub", typeof(tk2dSprite));
            Child(system, "GameplayEvent", typeof(tk2dTextMesh));
            foreach (var name in new[] { "Shield", "Station" })
                Child(Child(system, name, typeof(SpriteControl)), "Sprite", typeof(tk2dSprite));
            for (int i = 1; i <= 4; i++)
                Child(Child(system, "Orbit" + i + "Pivot"), "Planet", typeof(tk2dSprite));
            return system;
        }

        static GameObject FleetGroupPrefab()
        {
            var group = Prefab("FleetGroup", typeof(SphereCollider), typeof(FleetGroupVisualization));
            group.GetComponent<SphereCollider>().radius = 15;
            var plate = Child(group, "Plate");
            foreach (var name in new[] { "Label", "LabelETAmin", "LabelETAsec", "LabelETAmsec" })
                Child(plate, name, typeof(tk2dTextMesh));
            Child(group, "Icon", typeof(tk2dSprite));
            Child(group, "GUI_Replacement", typeof(tk2dSprite));
            return group;
        }

        // The 3D star background of the menus: a prefab with its own camera.
        static GameObject StarPrefab(string name)
        {
            var stars = Prefab(name);
            stars.transform.position = new Vector3(0, 0, -50000);
            var camera = Child(stars, "Camera", typeof(Camera)).GetComponent<Camera>();
            camera.depth = -1;
            camera.orthographicSize = 1;
            return stars;
        }

        // ---- the maps, read from their files as the scene's MapStorage held them ----
        static MapInfo[] Maps(string folder, bool mission) =>
            Resources.LoadAll("Maps/" + folder, typeof(TextAsset)).Cast<TextAsset>().Select(file =>
            {
                var verts = MapStorage.ReadMapContents(file.name, file.text);
                return new MapInfo
                {
                    name = file.name, description = file.name + "_desc", numPlanets = verts.Count, isMission = mission,
                    numPlayers = verts.Where(v => v.segmentId >= 0).Select(v => v.segmentId).Distinct().Count(),
                    verts = verts.ToArray(),
                };
            }).ToArray();

        // ---- helpers ----
        static GameObject MainCamera()
        {
            var go = Inactive("Main Camera");
            go.tag = "MainCamera";
            go.transform.position = new Vector3(0, 0, -900);
            go.AddComponent<Camera>().orthographicSize = 490;
            return go;
        }

        // A scene object built switched off, so that Awake runs once its fields are set (Activate).
        static GameObject Inactive(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        static void Activate(params GameObject[] objects)
        {
            foreach (var go in objects) go.SetActive(true);
        }

        static GameObject Prefab(string name, params Type[] components)
        {
            var go = Engine.CreatePrefab(name);
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.transform.parent = parent.transform;
            foreach (var type in components) go.AddComponent(type);
            return go;
        }

        static Texture2D Texture(string name, int width = 64, int height = 64) => new Texture2D(width, height) { name = name };

        // What the inspector holds as art: a blank placeholder in every empty texture, material and skin field, and
        // the given number of textures in each array.
        static T Art<T>(T component, params (string field, int count)[] arrays) where T : Component
        {
            foreach (var f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.GetValue(component) != null) continue;
                if (f.FieldType == typeof(Texture2D)) f.SetValue(component, Texture(f.Name));
                else if (f.FieldType == typeof(Material)) f.SetValue(component, new Material((Shader)null) { name = f.Name });
                else if (f.FieldType == typeof(GUISkin)) f.SetValue(component, new GUISkin { name = f.Name });
                else if (f.FieldType == typeof(Texture2D[]))
                {
                    int count = arrays.FirstOrDefault(a => a.field == f.Name).count;
                    f.SetValue(component, Enumerable.Range(0, count).Select(i => Texture(f.Name + i)).ToArray());
                }
            }
            return component;
        }
    }
}
