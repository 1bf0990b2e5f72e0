// Stand-in for Unity.Jobs' IJobExtensions: Schedule runs the job at once on the calling thread (its dependency is already complete).
namespace Unity.Jobs
{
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
