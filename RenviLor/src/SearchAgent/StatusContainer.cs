using System;
using System.Collections.Generic;

namespace RenviLor.SearchAgent.StatusContainer
{
    /// <summary>
    /// The state of the forensic search shown to the user: a general status, the backend's status, and the
    /// progress of each camera's search.
    /// </summary>
    public class StatusContainer
    {
        public enum GENERAL_STATUS { OK, INFO, ERROR }

        public GENERAL_STATUS StatusState { get; private set; } = GENERAL_STATUS.OK;
        public string StatusMessage { get; private set; } = "";
        public string StatusTooltip { get; private set; } = "";
        public GENERAL_STATUS ServiceStatus { get; set; } = GENERAL_STATUS.OK;
        public int NofSelectedCameras { get; set; }

        /// <summary>One progress row per camera name.</summary>
        public Dictionary<string, ProgressContainer> ProgressLookup { get; } = new Dictionary<string, ProgressContainer>();

        public void SetStatus(string message, string tooltip, GENERAL_STATUS state)
        {
            StatusMessage = message;
            StatusTooltip = tooltip;
            StatusState = state;
        }

        public void SetCameraStatus(ulong transactionId, double progress, DateTime position, string camera)
        {
            lock (ProgressLookup)
            {
                if (!ProgressLookup.TryGetValue(camera, out ProgressContainer row))
                    ProgressLookup[camera] = row = new ProgressContainer(camera);
                row.TransactionId = transactionId;
                row.Progress = progress;
                row.Position = position;
            }
        }

        public void ClearCameraStatus()
        {
            lock (ProgressLookup)
                ProgressLookup.Clear();
        }
    }

    /// <summary>
    /// One row of the status window: a camera's search, cancelled by its transaction id.
    /// </summary>
    public class ProgressContainer
    {
        public ProgressContainer(string camera)
        {
            Camera = camera;
        }

        public string Camera { get; }
        public ulong TransactionId { get; set; }
        public double Progress { get; set; }
        public DateTime Position { get; set; }

        public override string ToString()
        {
            return Camera + ": " + Progress + " % at " + Position;
        }
    }
}
