using System;
using System.Collections.Generic;
using Xunit;

namespace Tests
{
    public class WorkerProtocolTests
    {
        [Fact]
        public void UnknownWorkerTypeIsCanceled()
        {
            List<string> lines = WorkerRun.Run("\"\"", "WORKER_TYPE=CONVERT_EVERYTHING", "SYSDB:x", "EXPORT_ROOT:y", "", "");
            Assert.Equal("Unknown WorkerType", WorkerRun.Value(lines, "LOG"));
            Assert.Equal("Canceled", WorkerRun.Value(lines, "FAILED"));
        }

        [Fact]
        public void MissingParameterBlockIsNoParam()
        {
            List<string> lines = WorkerRun.Run(Guid.NewGuid().ToString().ToUpper());
            Assert.Equal("No Param", WorkerRun.Value(lines, "LOG"));
            Assert.Equal("Canceled", WorkerRun.Value(lines, "FAILED"));
        }
    }
}
