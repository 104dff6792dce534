using System;
using UnityEngine;

namespace BQ.Runtime.Shared
{
    /// <summary>
    /// The BugQuest runtime: logs its messages and handles its exceptions through Unity.
    /// </summary>
    public class BugQuest
    {
        /// <summary>
        /// One shared instance, built when the class is first used.
        /// </summary>
        public static BugQuest Instance { get; } = new BugQuest();

        public void DebugLog(string message)
        {
            Debug.Log(message);
        }

        /// <summary>
        /// Logs the exception without rethrowing it, so the caller carries on.
        /// </summary>
        public void HandleException(Exception exception)
        {
            Debug.LogException(exception);
        }
    }
}
