/*
 * Turns a scene request into an ordered list of steps. When the transition scene is loadable, a
 * route loads it, unloads unused assets, then loads the target; otherwise it loads the target
 * directly and marks the plan so the caller can warn.
 */
using System;
using System.Collections.Generic;
namespace Zalritor.MapContent {
    public enum RouteOp {
        Enter = 0, Leave = 1, Reload = 2, Banned = 3,
    }
    public enum RouteStepKind {
        LoadScene = 0, UnloadUnusedAssets = 1,
    }
    public readonly struct RouteStep {
        public readonly RouteStepKind Kind;
        public readonly string SceneName;
        public RouteStep(RouteStepKind kind, string sceneName) { Kind = kind; SceneName = sceneName; }
        public static RouteStep Load(string sceneName) { return new RouteStep(RouteStepKind.LoadScene, sceneName); }
        public static RouteStep Unload() { return new RouteStep(RouteStepKind.UnloadUnusedAssets, null); }
        public override string ToString() { return Kind == RouteStepKind.LoadScene ? "Load(" + SceneName + ")" : "UnloadUnused"; }
    }
    public sealed class RoutePlan {
        public readonly RouteOp Op;
        public readonly string TargetScene;
        public readonly IReadOnlyList<RouteStep> Steps;
        public readonly bool UsedDirectLoad;
        /// <summary>
        /// False for plans built from an empty target, which carry a null target and no steps.
        /// </summary>
        public bool IsValid => TargetScene != null && Steps.Count > 0;
        public RoutePlan(RouteOp op, string targetScene, IReadOnlyList<RouteStep> steps, bool usedDirectLoad) {
            Op = op; TargetScene = targetScene; Steps = steps; UsedDirectLoad = usedDirectLoad;
        }
        public override string ToString() { return Op + " -> " + TargetScene + " [" + String.Join(", ", Steps) + "]"; }
    }
    public static class SceneRoutePlanner {
        public const string TransitionScene = "Transition";
        public const string LobbyScene = "Lobby";
        public const string BannedScene = "Banned";
        /// <summary>
        /// Leave and Banned ignore sceneName and use fixed scenes; an undefined op throws. For
        /// example, Enter X with the transition scene gives Load(Transition), UnloadUnused,
        /// Load(X); without it, Load(X) alone.
        /// </summary>
        public static RoutePlan Plan(RouteOp op, string sceneName, Boolean transitionLoadable) {
            string target;
            switch (op) {
                case RouteOp.Leave: target = LobbyScene; break;
                case RouteOp.Banned: target = BannedScene; break;
                case RouteOp.Enter:
                case RouteOp.Reload: target = sceneName; break;
                default: throw new ArgumentOutOfRangeException(nameof(op), op, null);
            }
            if (String.IsNullOrEmpty(target)) return new RoutePlan(op, null, Array.Empty<RouteStep>(), false);
            if (!transitionLoadable) return new RoutePlan(op, target, new[] { RouteStep.Load(target) }, true);
            return new RoutePlan(op, target, new[] { RouteStep.Load(TransitionScene), RouteStep.Unload(), RouteStep.Load(target) }, false);
        }
        /// <summary>
        /// Ordinal equality, and an empty or null in-flight target never matches.
        /// </summary>
        public static bool IsRedundant(string inFlightTarget, string requestedTarget) {
            return !String.IsNullOrEmpty(inFlightTarget) && String.Equals(inFlightTarget, requestedTarget, StringComparison.Ordinal);
        }
    }
}
