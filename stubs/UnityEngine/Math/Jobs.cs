// Stand-in for the Unity engine: Unity.Jobs (jobs run at once, on the scheduling thread). Not Unity's code.
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    /// <summary>Scheduled jobs have already run, so every handle is complete.</summary>
    public struct JobHandle
    {
        public void Complete()
        {
        }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return default;
        }
    }
}
