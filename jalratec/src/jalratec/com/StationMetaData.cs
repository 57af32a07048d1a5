#pragma warning disable 1591

namespace jalratec.com {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="StationMetadata", Namespace="http://jalratec.com")]
    public class StationMetadata : object, System.Runtime.Serialization.IExtensibleDataObject {
        
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        private string DatabaseHashField;
        
        private System.Nullable<double> GapTimeInSecondsField;
        
        private System.DateTime LastProcessedTimeUtcField;
        
        private int MasterStationIDField;
        
        private string MasterStationNameField;
        
        private int ModeField;
        
        private string ProcessingComputerNameField;
        
        private bool StartSimulatingGapTimeField;
        
        private string StatsGradeField;
        
        private int StatusField;
        
        private System.Nullable<System.DateTime> TargetGapTimeUtcField;
        
        private bool WaitingOnEtmField;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DatabaseHash {
            get {
                return this.DatabaseHashField;
            }
            set {
                this.DatabaseHashField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<double> GapTimeInSeconds {
            get {
                return this.GapTimeInSecondsField;
            }
            set {
                this.GapTimeInSecondsField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastProcessedTimeUtc {
            get {
                return this.LastProcessedTimeUtcField;
            }
            set {
                this.LastProcessedTimeUtcField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int MasterStationID {
            get {
                return this.MasterStationIDField;
            }
            set {
                this.MasterStationIDField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MasterStationName {
            get {
                return this.MasterStationNameField;
            }
            set {
                this.MasterStationNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Mode {
            get {
                return this.ModeField;
            }
            set {
                this.ModeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ProcessingComputerName {
            get {
                return this.ProcessingComputerNameField;
            }
            set {
                this.ProcessingComputerNameField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool StartSimulatingGapTime {
            get {
                return this.StartSimulatingGapTimeField;
            }
            set {
                this.StartSimulatingGapTimeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StatsGrade {
            get {
                return this.StatsGradeField;
            }
            set {
                this.StatsGradeField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Status {
            get {
                return this.StatusField;
            }
            set {
                this.StatusField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> TargetGapTimeUtc {
            get {
                return this.TargetGapTimeUtcField;
            }
            set {
                this.TargetGapTimeUtcField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool WaitingOnEtm {
            get {
                return this.WaitingOnEtmField;
            }
            set {
                this.WaitingOnEtmField = value;
            }
        }
    }
}

#pragma warning restore 1591
