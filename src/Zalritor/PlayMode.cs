/*
 * Names three play modes: Arena, Defend and Race.
 */
namespace Zalritor {
	public enum PlayMode {
		Arena,
		Defend,
		Race
	}
}
