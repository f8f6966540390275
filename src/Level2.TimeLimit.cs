/*
 * Startup pauses the level, marks it dirty, saves a report, then opens a help prompt.
 */
using Microsoft.Xna.Framework;

internal partial class Level2 : DrawableGameComponent, IRenderable, IUpdatable, IResettable, ILevelHost {
	private void RunStartupSequence() {
		Paused = true;
		isDirty = true;
		SaveReport();
		screenManager.helpOverlay.Open(Strings.Get(20014), PromptScreen.PromptChoice.Yes);
	}
}
