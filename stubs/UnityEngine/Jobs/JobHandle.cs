// Stand-in for Unity.Jobs' JobHandle: jobs run when scheduled, so every handle is already complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;

        public void Complete() { }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;
    }
}
