using System;
using Xunit;

namespace Tests
{
    public class WorkerProtocolTests
    {
        [Fact]
        public void UnknownWorkerTypeIsCanceled()
        {
            WorkerRun run = WorkerRun.Run("\"\"", "WORKER_TYPE=CONVERT_EVERYTHING", "SYSDB:x", "EXPORT_ROOT:y", "", "");
            Assert.Equal("Unknown WorkerType", run.Value("LOG"));
            Assert.Equal("Canceled", run.Value("FAILED"));
        }

        [Fact]
        public void MissingParameterBlockIsNoParam()
        {
            WorkerRun run = WorkerRun.Run(Guid.NewGuid().ToString().ToUpper());
            Assert.Equal("No Param", run.Value("LOG"));
            Assert.Equal("Canceled", run.Value("FAILED"));
        }
    }
}
