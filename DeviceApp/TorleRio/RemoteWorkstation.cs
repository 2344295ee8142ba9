/*
 * Holds the workstation list that Config deserializes from JSON and keeps on SingletonSession.
 */
using System.Collections.Generic;
using WorkstationInfo = ng2app.WorkstationInfo;

namespace TorleRio
{
    public class RemoteWorkstation
    {
        public List<WorkstationInfo> WorkStations { get; set; }
    }
}
