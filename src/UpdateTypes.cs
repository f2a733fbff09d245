/*
 * Field-only records for the update handoff: a job with envelope, source and parent process data,
 * a ready notice with version and process id, and a draft, selection and Peer to resume.
 */
using System;

namespace VelvoRo
{
    public sealed class UpdateJob
    {
        /// <summary>
        /// Each job gets a fresh GUID token, written as 32 hex digits without hyphens.
        /// </summary>
        public string Token = System.Guid.NewGuid().ToString("N");
        public string Envelope;
        public string Source;
        public int ParentId;
        public long ParentStartUtcTicks;
        public bool Visible;
    }

    public sealed class UpdateReady
    {
        public string Version;
        public int Pid;
    }

    public sealed class UpdateResume
    {
        public string Draft;
        public string Selected;
        public Peer Manual;
    }
}
