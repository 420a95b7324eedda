/*
 * Tests run ServiceInternals' private static pipeThread as a client against a server end of
 * "pressureServerPipe" that the test itself hosts. They check that controller lines change the
 * cycle count and per-index ratios, and that the client thread ends once the server closes or when
 * none exists.
 */
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PressureService.Tests
{
    public class PipeControlTests
    {
        // The program's own pipe client, run on a thread as pipeThreadWatcher runs it.
        private static Thread StartPipeClient()
        {
            MethodInfo pipeThread = typeof(ServiceInternals).GetMethod("pipeThread", BindingFlags.NonPublic | BindingFlags.Static);
            // Wrapping null in an array passes one null argument; passing null alone would mean no
            // arguments.
            Thread client = new Thread(() => pipeThread.Invoke(null, new object[] { null }));
            client.Start();
            return client;
        }

        [Fact]
        public void ControllerLinesSetLoadAndBatchSizeThenClientEndsWhenControllerCloses()
        {
            ServiceInternals.GlobalSettings.init();
            Thread client;
            using (NamedPipeServerStream server = new NamedPipeServerStream("pressureServerPipe", PipeDirection.Out))
            {
                // The client starts first because WaitForConnection blocks until it connects.
                client = StartPipeClient();
                server.WaitForConnection();
                using (StreamWriter writer = new StreamWriter(server))
                {
                    // For example, "3 40" is expected to give ratio 0.40, while "4 0", "5 101" and
                    // "8 99999999999" are expected to leave ratio 1.0.
                    writer.Write("c 5000\n3 40\n4 0\n5 101\n6\n7 x\n8 99999999999\n1024 50\n9 25\n");
                }
            }
            // Join returns false if the thread is still running after 5000 ms.
            Assert.True(client.Join(5000), "the pipe client must end once the controller closes, so that the watcher can reconnect");

            Assert.Equal(5000, ServiceInternals.GlobalSettings.getCycles());
            Assert.Equal(0.40, ServiceInternals.GlobalSettings.getRatio(3), 3);
            Assert.Equal(1.0, ServiceInternals.GlobalSettings.getRatio(4), 3);
            Assert.Equal(1.0, ServiceInternals.GlobalSettings.getRatio(5), 3);
            Assert.Equal(1.0, ServiceInternals.GlobalSettings.getRatio(8), 3);
            Assert.Equal(0.25, ServiceInternals.GlobalSettings.getRatio(9), 3);
        }

        [Fact]
        public void ClientEndsWhenNoControllerListens()
        {
            // No server is listening here.
            Assert.True(StartPipeClient().Join(5000), "without a controller the pipe client must give up, so that the watcher retries");
        }
    }
}
