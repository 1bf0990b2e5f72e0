/*
 * Walks a guest from creating a room on map 0 into the garage, then drives its click targets by
 * message: the car spot and left arrow move the chosen car from 2 to 1, the view fix leaves the
 * car's rigidbody live, and GO disables its own collider before the Arena's team choice appears.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zalritor.Tests.Harness;

namespace Zalritor.Tests.Components
{
    /// <summary>The garage's click targets and view fix, on the way from the lobby to the map.</summary>
    [Collection("Engine")]
    public class GarageComponentsTests
    {
        [Fact]
        public void TheCarSpotCyclesCarsTheViewFixPinsTheCarAndGoEntersTheMap()
        {
            using var game = GameHarness.Guest();
            game.Command("create-room", new { mapIndex = 0 });
            Frames.Until(() => SceneManager.GetActiveScene().name == "Garage" && btn_garage_Arrow2.garageCar != null, "the garage");

            // SendMessage calls OnMouseDown by name on every component of the object, so the click
            // runs with no pointer input.
            GameObject.Find("CarSpot").SendMessage("OnMouseDown"); // MouseEvents.onMouseDown
            Assert.Equal(2, btn_garage_Arrow2.curChosenNum);
            GameObject.Find("Arrow_Left").SendMessage("OnMouseDown");
            Assert.Equal(1, btn_garage_Arrow2.curChosenNum);

            // EnsureVisible runs before the rigidbody is read, and the test expects gravity,
            // collisions and a non-kinematic body afterwards.
            GarageWorldPresentation.EnsureVisible();
            var body = btn_garage_Arrow2.garageCar.GetComponent<Rigidbody>();
            Assert.True(body.useGravity && !body.isKinematic && body.detectCollisions);

            var go = GameObject.Find("Button_Go");
            go.SendMessage("OnMouseDown");
            Assert.False(go.GetComponent<Collider>().enabled); // no second click
            Frames.Until(() => SceneManager.GetActiveScene().name == "Arena" && CanvasGame.s.chooseTeamPanel.activeInHierarchy, "the map's team choice");
        }
    }
}
