/*
 * Generates adjustable CPU load on each processor in the system affinity mask and takes new load
 * targets from a named pipe. Start resets the shared GlobalSettings, launches a watcher that keeps
 * reconnecting a pipe client, and starts one busy-loop thread per available processor. Each worker
 * pins itself, counts to the cycle limit, then sleeps so its busy share of time matches its
 * processor's ratio. The pipe reader writes the static settings without locking, and workers pick
 * up changes at their next cycle check.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO.Pipes;
using System.IO;
using System.Linq;

namespace PressureService
{
    public class ServiceInternals
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int GetCurrentThreadId();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetProcessAffinityMask(IntPtr currentProcess, ref Int64 lpProcessAffinityMask, ref Int64 lpSystemAffinityMask);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int GetCurrentProcessorNumber();

        /// <summary>
        /// Static state shared by the pipe reader and all workers. The percentages array holds one
        /// busy fraction per processor number, and 1.0 means the worker never sleeps.
        /// </summary>
        public static class GlobalSettings
        {
            private static float[] percentages = new float[1024];
            private static int cycles;
            public static void init()
            {
                for (int i = 0; i < percentages.Length; i++)
                {
                    percentages[i] = 1.0f;
                }

                cycles = 100000000;
            }
            public static void setRatio(int id, int val)
            {
                if (id < 0 || id >= percentages.Length)
                {
                    return;
                }
                // Percent is stored as a fraction, so 40 becomes 0.4. Ids outside the 1024 slots
                // are ignored by the check above.
                percentages[id] = val * 0.01f;
            }
            public static float getRatio(int id)
            {
                return percentages[id];
            }
            public static void setCycles(int val)
            {
                cycles = val;
            }
            public static int getCycles()
            {
                return cycles;
            }
        }

        public void Start(string[] args)
        {
            GlobalSettings.init();

            Thread pipeWatcherThread = new Thread(new ParameterizedThreadStart(pipeThreadWatcher));
            pipeWatcherThread.Start();
            Int64 proc = 0;
            Int64 sys = 0;
            int CPU = 0;
            int cores = 0;
            long cpucount = Environment.ProcessorCount;
            Thread[] list = new Thread[cpucount];
            IntPtr handle = Process.GetCurrentProcess().Handle;
            GetProcessAffinityMask(handle, ref proc, ref sys);
            for (CPU = 0; CPU < cpucount; CPU++)
            {
                // Each worker receives the single-bit mask for its processor; for example, CPU 2
                // gives bit value 4. The cores counter advances only for set bits, so list is
                // filled from index 0 without gaps.
                long bit = (sys & (1L << CPU));
                if (bit != 0)
                {
                    list[cores] = new Thread(new ParameterizedThreadStart(DoWork));
                    object[] parameters = { bit };
                    list[cores++].Start(parameters);
                }
            }
        }

        public void Stop()
        {
            // Exit is needed because the workers and pipe threads loop forever as foreground
            // threads and would otherwise keep the process alive.
            Environment.Exit(0);
        }

        private static void DoWork(object parameters)
        {
            object[] paramList = (object[])parameters;
            Int64 selectedCore = (Int64)paramList[0];
            int cycle;
            float ratio;
            Stopwatch stopwatch;
            Int64 time;

            // The managed thread is matched to its ProcessThread through the native thread id, so
            // only the calling thread is pinned to the selected core. If no entry matches, the
            // worker returns without generating any load.
            foreach (ProcessThread currentProcThread in Process.GetCurrentProcess().Threads)
            {
                if (GetCurrentThreadId() == currentProcThread.Id)
                {
                    // Selected thread
                    currentProcThread.ProcessorAffinity = (IntPtr)selectedCore;
                    cycle = 0;
                    // The ratio is indexed by the processor number the thread reports running on,
                    // not by the mask bit it was given.
                    ratio = GlobalSettings.getRatio(GetCurrentProcessorNumber());
                    time = 0;
                    stopwatch = new Stopwatch();
                    stopwatch.Start();
                    while (true)
                    {
                        cycle++;
                        // Timing is only checked after the cycle limit, so a smaller limit adjusts
                        // the sleep more often but reads the clock and settings more often.
                        if (cycle > GlobalSettings.getCycles())
                        {
                            ratio = GlobalSettings.getRatio(GetCurrentProcessorNumber());
                            time = stopwatch.ElapsedMilliseconds;
                            // Because it's better to sleep for a bit than barely compute anything.
                            if (ratio < 0.01f)
                            {
                                ratio = 0.01f;
                            }
                            if (ratio > 1.0f)
                            {
                                ratio = 1.0f;
                            }
                            // The sleep is t(1-r)/r for t busy milliseconds, which makes busy time
                            // r of the whole period. For example, with t = 300 and r = 0.25 it
                            // sleeps 900 ms, so it is busy for 300 of 1200 ms.
                            if (ratio != 0.0f)
                            {
                                // Can be pretty inaccurate because Sleep is vague.
                                Thread.Sleep((int)((time - (time * ratio)) / ratio));
                            }
                            // Restarting the stopwatch and the counter begins a fresh busy period,
                            // so each sleep is based only on the latest batch of cycles.
                            stopwatch.Reset();
                            stopwatch.Start();
                            cycle = 0;
                        }
                    }
                }
            }
        }

        private static void pipeThreadWatcher(object parameters)
        {
            while (true)
            {
                // Each connection attempt runs on a fresh thread. The watcher waits for that
                // thread to end and pauses one second before trying again.
                Thread pipeThreadEntryPoint = new Thread(new ParameterizedThreadStart(pipeThread));
                pipeThreadEntryPoint.Start();
                pipeThreadEntryPoint.Join(); // A pipe can't be reused once it's been closed on either end.
                Thread.Sleep(1000);
            }
        }

        private static void pipeThread(object parameters)
        {
            try
            {
                using (NamedPipeClientStream pipeStream = new NamedPipeClientStream(".", "pressureServerPipe", PipeDirection.In))
                {
                    try
                    {
                        // Connect waits at most 50 ms for the server pipe on the local machine.
                        // This client only reads from the pipe.
                        pipeStream.Connect(50);
                    }
                    catch (TimeoutException)
                    {
                        return; // Return from this thread and try again later.
                    }
                    catch (IOException)
                    {
                        return; // Return from this thread and try again later.
                    }

                    while (true)
                    {
                        using (StreamReader reader = new StreamReader(pipeStream))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                try
                                {
                                    // Lines without both fields are skipped.
                                    string[] vals = line.Split(' ');
                                    if (vals.Length < 2)
                                    {
                                        continue;
                                    }
                                    // Lines are space-separated. "c N" sets the cycle limit, while
                                    // "id percent" sets one processor's ratio; for example, "3 40"
                                    // gives processor 3 a ratio of 0.4.
                                    if (vals[0] == "c")
                                    {
                                        GlobalSettings.setCycles(Convert.ToInt32(vals[1]));
                                    }
                                    else
                                    {
                                        int target = Convert.ToInt32(vals[0]);
                                        int percent = Convert.ToInt32(vals[1]);
                                        // Percentages outside 1 to 100 are dropped here, so the
                                        // pipe can never set a ratio below 0.01.
                                        if (percent >= 1 && percent <= 100)
                                        {
                                            GlobalSettings.setRatio(target, percent);
                                        }
                                    }
                                }
                                catch (FormatException) { } // Do not change the value; invalid input.
                                catch (OverflowException) { } // Do not change the value; invalid input.
                            }
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                return; // Return from this thread to prevent bringing down the whole program in some cases. Try again later.
            }
        }
    }
}
