using System;

namespace Valsafen
{
    /// <summary>
    /// How a model's own animation is played once its nodes are shown.
    /// </summary>
    [Serializable]
    public class AnimationControl
    {
        /// <summary>
        /// Plays the chosen clip in a loop as soon as a node of the model is shown.
        /// </summary>
        public bool autoPlayLoop = true;

        /// <summary>
        /// The clip to play: its name, or its index as a number. Empty or unmatched plays the
        /// first clip.
        /// </summary>
        public string animationName;
    }
}
