/*
 * Lists the arena modes; capture the flag is the only one.
 */
namespace Zalritor {
	public enum ArenaMode {
		CaptureTheFlag
	}
}
