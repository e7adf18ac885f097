using System.Reflection;
using Mmo.Game;
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;

namespace Mmo.Host
{
    /// <summary>
    /// The host's part of the player: what the engine would load from the scene.
    /// </summary>
    public static class GameScene
    {
        /// <summary>
        /// Creates the default World with ClientSyncSystem, the main camera with its rig and the
        /// game object, whose required components come with GameBootstrap; then activates it.
        /// </summary>
        public static GameObject Build()
        {
            World world = new World("Default World");
            World.DefaultGameObjectInjectionWorld = world;
            world.CreateSystemManaged<ClientSyncSystem>();
            GameObject camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.AddComponent<CameraRig>();
            GameObject game = new GameObject("Game");
            game.SetActive(false);
            GameBootstrap bootstrap = game.AddComponent<GameBootstrap>();
            Serialize(bootstrap);
            Serialize(game.GetComponent<CombatEffects>());
            game.SetActive(true);
            return game;
        }

        /// <summary>
        /// The scene's serialized meshes and materials: each field gets a blank placeholder.
        /// </summary>
        private static void Serialize(MonoBehaviour component)
        {
            foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (!field.IsDefined(typeof(SerializeField))) continue;
                if (field.FieldType == typeof(Mesh))
                    field.SetValue(component, new Mesh { name = field.Name });
                else if (field.FieldType == typeof(Material))
                    field.SetValue(component, new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = field.Name });
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Starts the engine modules, builds the scene and runs frames until Application.Quit.
        /// The command line reaches GameBootstrap through Environment.GetCommandLineArgs.
        /// </summary>
        private static int Main()
        {
            Player.StartModules();
            GameScene.Build();
            return Player.Run(System.Console.In, System.Console.Out);
        }
    }
}
