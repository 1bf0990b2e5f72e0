using System;
using UnityEngine;
using UnityEngine.StandIn;
using Zalritor.MapContent;
using Zalritor.UI;

namespace Zalritor.Start
{
    /// <summary>
    /// The build's scenes, in build order: Lobby (the first, loaded at the first frame), Garage,
    /// Transition, Banned, then each map of the settings' map list. A streamed map's scene cannot
    /// load until its content is downloaded.
    /// </summary>
    public static class GameScenes
    {
        public static void Register()
        {
            LobbyScene.Prepare();
            Engine.RegisterScene(SceneRoutePlanner.LobbyScene, LobbyScene.Build);
            Engine.RegisterScene(GarageWorldPresentation.TankGarageScenePath, GarageScene.Build);
            Engine.RegisterScene(SceneRoutePlanner.TransitionScene, TransitionScene.Build);
            Engine.RegisterScene(SceneRoutePlanner.BannedScene, BannedScene.Build);
            for (var i = 0; i < GameAssets.Maps.Length; i++)
            {
                var map = GameAssets.Maps[i];
                var kind = GameAssets.MapKinds[i];
                Action build;
                if (kind == "race") build = () => RaceScene.Build(map);
                else build = () => ArenaScene.Build(map, kind == "soccar");
                Engine.RegisterScene(map.name, build);
                if (map.EffectiveDelivery == MapDelivery.Streamed) Engine.SetSceneLoadable(map.name, false);
            }
        }

        /// <summary>
        /// What every scene holds first: the persistent GameData (a later copy removes itself) with
        /// the reticle choice it serves sprites to, the scene's Game and its main camera.
        /// </summary>
        public static Camera Core(string cameraName = "Main Camera")
        {
            var data = Kit.Add<GameData>("GameData");
            data.settings = GameAssets.Settings;
            data.lobbySettings = GameAssets.Lobby;
            data.choices = new Choices();
            data.reticleSprites = new System.Collections.Generic.List<Sprite>(GameAssets.Reticles);
            data.gameObject.AddComponent<SetPref>().prefName = "reticle";
            data.gameObject.AddComponent<SetReticlePref>();
            Kit.Add<Game>("Game");
            return Kit.Camera(cameraName);
        }

        /// <summary>The page transport and a UI bridge on the object the web UI talks to.</summary>
        public static T Bridge<T>() where T : UiBridgeBase
        {
            var go = Kit.Go("BrariviaUIBridge");
            go.AddComponent<WebGLPageTransport>();
            return go.AddComponent<T>();
        }
    }
}
