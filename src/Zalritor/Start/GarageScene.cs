using KWS;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Zalritor.UI;

namespace Zalritor.Start
{
    /// <summary>
    /// "Garage": the car on its spot with the two arrows and the GO button, the upgrades panel
    /// (seven stats, each with minus/plus, cost and level dots), the sea, and the web UI bridge.
    /// </summary>
    public static class GarageScene
    {
        /// <summary>
        /// Build order matters: the GO button takes both arrows and the upgrades panel, so those
        /// are built before it.
        /// </summary>
        public static void Build()
        {
            var cam = GameScenes.Core(GarageWorldPresentation.MainCameraName);
            cam.transform.position = new Vector3(0, 4, -14);
            Kit.Go("garage_Nav_BG").AddComponent<MeshRenderer>();
            Kit.Go("screen_bg").AddComponent<MeshRenderer>();
            Kit.Go("Ocean", new Vector3(0, -20, 0)).AddComponent<WaterSystem>();

            var spot = Kit.Go("CarSpot", Vector3.zero);
            spot.AddComponent<BoxCollider>();
            var clicks = spot.AddComponent<MouseEvents>();
            // All six events get instances here, but only a press on the car has a listener.
            clicks.onMouseEnter = new UnityEvent();
            clicks.onMouseExit = new UnityEvent();
            clicks.onMouseDown = new UnityEvent();
            clicks.onMouseUp = new UnityEvent();
            clicks.onMouseOver = new UnityEvent();
            clicks.onMouseDrag = new UnityEvent();
            // Clicking the car steps one car forward, the same as the right arrow (direction 1).
            clicks.onMouseDown.AddListener(() => btn_garage_Arrow2.CycleCar(1));
            var left = Arrow("Arrow_Left", -1, new Vector3(-6, 1, 0), spot.transform);
            var right = Arrow("Arrow_Right", 1, new Vector3(6, 1, 0), spot.transform);

            var canvas = Kit.Canvas("Canvas-Garage");
            canvas.gameObject.AddComponent<GarageNavCanvas>();
            var ui = canvas.gameObject.AddComponent<GarageUI>();
            ui.upgradesPanel = Upgrades(canvas.transform);

            var go = Kit.Go("Button_Go", new Vector3(0, 1, 6));
            go.AddComponent<MeshRenderer>().sharedMaterial = Kit.Material("garageGo");
            go.AddComponent<BoxCollider>();
            var goButton = Kit.Script(go, "btn_garage_Go");
            Kit.Set(goButton, "clickSnd", Kit.Clip("click"));
            Kit.Set(goButton, "btnTexture", Kit.Sprite("go"));
            Kit.Set(goButton, "btnTextureOV", Kit.Sprite("go-over"));
            Kit.Set(goButton, "btnTextureLocked", Kit.Sprite("go-locked"));
            Kit.Set(goButton, "leftArrow", left);
            Kit.Set(goButton, "rightArrow", right);
            Kit.Set(goButton, "hideOnClick", ui.upgradesPanel);
            Kit.Set(goButton, "customSkin", ScriptableObject.CreateInstance<GUISkin>());

            GameScenes.Bridge<GarageUIBridge>().legacyCanvas = canvas;
        }

        static GameObject Arrow(string name, int direction, Vector3 position, Transform spot)
        {
            var go = Kit.Go(name, position);
            go.AddComponent<MeshRenderer>().sharedMaterial = Kit.Material(name);
            go.AddComponent<BoxCollider>();
            var arrow = go.AddComponent<btn_garage_Arrow2>();
            arrow.direction = direction;
            arrow.garageCarSpot = spot;
            return go;
        }

        /// <summary>Per stat: a row of minus/plus buttons, a cost text and a level-dots image.</summary>
        static GameObject Upgrades(Transform canvas)
        {
            var panel = Kit.Go("Panel_Upgrades", canvas);
            var upgrades = panel.AddComponent<UpgradesUI>();
            upgrades.upgradeSnd = Kit.Clip("upgrade");
            var plusMinus = Kit.Go("PlusMinus", panel.transform);
            var costs = Kit.Go("Costs", panel.transform);
            var dots = Kit.Go("Dots", panel.transform);
            for (var i = 0; i < Game.totalUpgrades; i++)
            {
                // UpgradeBtn takes each row's sibling index as the stat index, so PlusMinus may
                // hold only these rows, in stat order. Row names start at 1; sibling indices start
                // at 0.
                var row = Kit.Go("Row" + (i + 1), plusMinus.transform);
                foreach (var name in new[] { "Minus", "Plus" })
                {
                    // Minus must be child 0 and Plus child 1: updateView shows or hides them by
                    // position, and UpgradesUI.change tells them apart by name.
                    var btn = Kit.Go(name, row.transform);
                    btn.AddComponent<Image>();
                    btn.AddComponent<UpgradeBtn>();
                }
                // Cost texts and dot images are also read by child position, so their order must
                // match the rows.
                Kit.Text("Cost" + (i + 1), costs.transform);
                Kit.Image("Dots" + (i + 1), dots.transform);
            }
            // One sprite per level from 0 to the maximum inclusive. A maximum of 5 gives six
            // sprites, "dots0" to "dots5", because updateView indexes dotsImgs by the current
            // level.
            var dotSprites = new Sprite[GameAssets.Settings.maxUpgradeLevelPerStat + 1];
            for (var level = 0; level < dotSprites.Length; level++) dotSprites[level] = Kit.Sprite("dots" + level);
            Kit.Set(upgrades, "totalBucks", Kit.Text("Text_Bucks", panel.transform));
            Kit.Set(upgrades, "dotsImgs", dotSprites);
            Kit.Set(upgrades, "plusMinusPanel", plusMinus);
            Kit.Set(upgrades, "costsPanel", costs);
            Kit.Set(upgrades, "dotsPanel", dots);
            return panel;
        }
    }
}
