namespace App.Materials
{
    internal static class RenderPipelineInfo
    {
        /// <summary>
        /// True when a scriptable render pipeline is active, false on the built-in pipeline.
        /// </summary>
        internal static bool IsRenderPipelineActive()
        {
            return BackgroundTasks.IsRenderPipelineActive();
        }
    }
}
