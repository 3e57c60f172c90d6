// Stand-in for the Director plug-in (FMDofProbe), which adds a chip to the player profile: a label
// naming the director and an Ask button that reacts to a click.
using UnityEngine.UIElements;

namespace FMDofProbe
{
    public class AskButton : Button
    {
        public AskButton() { RegisterCallback<ClickEvent>(_ => Game.Print($"Director chip: {text} clicked")); }
    }
}
