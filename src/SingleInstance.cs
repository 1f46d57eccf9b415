/*
 * Keeps one driver per Windows session through a session-local named mutex and, when it is taken,
 * by killing other TeldaBex processes in the same session. Program calls Start, falls back to
 * KillOlder and retries Start, and calls Stop at shutdown. Versions are compared by the
 * executables' file versions.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace TeldaBex
{
    public static class SingleInstance
    {
        /// <summary>
        /// Replaced by every Start call; Stop releases whichever mutex was created last.
        /// </summary>
        private static Mutex mutex;

        public static bool Start()
        {
            // The Local\ prefix scopes the name to the current session. WaitOne waits at most 10
            // ms, and an abandoned mutex still counts as acquired.
            mutex = new Mutex(false, "Local\\TeldaBexMutex");
            try
            {
                return mutex.WaitOne(10);
            }
            catch (AbandonedMutexException)
            {
                return true;
            }
        }

        public static void Stop()
        {
            mutex.ReleaseMutex();
        }

        public static bool IsNewer(FileVersionInfo version1, FileVersionInfo version2)
        {
            if (version1 == null || version2 == null)
            {
                return false;
            }
            var version1Version = new Version(version1.FileVersion);
            var version2Version = new Version(version2.FileVersion);

            return version1Version > version2Version;
        }

        /// <summary>
        /// Kills each other same-session process with an older file version and returns false if
        /// any same or newer one remains. Any failure, including reading another process's module,
        /// throws error 23 and ends the loop.
        /// </summary>
        public static bool KillOlder()
        {
            var allDrivers = new System.Collections.Generic.List<Process>();
            var hasNewer = false;
            try
            {
                allDrivers.AddRange(Process.GetProcessesByName("TeldaBex"));
            }
            catch (Exception e)
            {
                throw new TeldaBexException(22, "Unable to get other instances!", e);
            }

            Process current = Process.GetCurrentProcess();

            var fileVersionCurrent = current.MainModule.FileVersionInfo;

            foreach (var process in allDrivers.Where((x) => x.SessionId == current.SessionId && x.Id != current.Id))
            {
                try
                {
                    var fileVersionProcess = process.MainModule.FileVersionInfo;
                    if (IsNewer(fileVersionCurrent, fileVersionProcess))
                    {
                        process.Kill();
                    }
                    else
                    {
                        hasNewer = true;
                    }
                }
                catch (Exception e)
                {
                    throw new TeldaBexException(23, string.Format("Unable to terminate process '{0}'", process.Id), e);
                }
            }
            return !hasNewer;
        }

        /// <summary>
        /// Kills every other same-session instance regardless of version.
        /// </summary>
        public static void KillOthers()
        {
            var allDrivers = new System.Collections.Generic.List<Process>();
            try
            {
                allDrivers.AddRange(Process.GetProcessesByName("TeldaBex"));
            }
            catch (Exception e)
            {
                throw new TeldaBexException(22, "Unable to get other instances!", e);
            }

            Process current = Process.GetCurrentProcess();
            foreach (var process in allDrivers.Where(x => x.SessionId == current.SessionId && x.Id != current.Id))
            {
                try
                {
                    process.Kill();
                }
                catch (Exception e)
                {
                    throw new TeldaBexException(23, string.Format("Unable to terminate process '{0}'", process.Id), e);
                }
            }
        }
    }
}
