/*
 * WCF service contract for calls between the Bogart and Compoesy endpoints. GetProjectInfo returns
 * a ProjectInfo holding the project's frame geometry, borders, pixel format, frame rate and audio
 * format. The other operations form an import group: a check, a start taking a pipe name, a video
 * flag and a length, text and level updates, and an end. Every ProjectInfo field starts at zero,
 * so a field the service leaves unset reads back as 0.
 */
using System;

namespace BogartCompoesyInterconnect
{
    /// <summary>
    /// Plain public fields; FPS is the only double, and all the others are ints.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    public class ProjectInfo
    {
        [System.Runtime.Serialization.DataMember]
        public int Width=0;
        [System.Runtime.Serialization.DataMember]
        public int Height=0;
        [System.Runtime.Serialization.DataMember]
        public int LeftBorder=0;
        [System.Runtime.Serialization.DataMember]
        public int TopBorder=0;
        [System.Runtime.Serialization.DataMember]
        public int InnerWidth=0;
        [System.Runtime.Serialization.DataMember]
        public int InnerHeight=0;
        [System.Runtime.Serialization.DataMember]
        public int PixelAspect=0;
        [System.Runtime.Serialization.DataMember]
        public int BitsPerPixel=0;
        [System.Runtime.Serialization.DataMember]
        public int ColorSpace=0;
        [System.Runtime.Serialization.DataMember]
        public int Interlace=0;
        [System.Runtime.Serialization.DataMember]
        public int Rotation=0;
        [System.Runtime.Serialization.DataMember]
        public int Flags=0;
        [System.Runtime.Serialization.DataMember]
        public double FPS=0;
        [System.Runtime.Serialization.DataMember]
        public int Frequency=0;
        [System.Runtime.Serialization.DataMember]
        public int BitsPerSample=0;
        [System.Runtime.Serialization.DataMember]
        public int Channels=0;
    }

    /// <summary>
    /// XmlSerializerFormat makes WCF use XmlSerializer for these messages, so ProjectInfo is
    /// written from its public fields rather than from its DataContract attributes.
    /// </summary>
    [System.ServiceModel.ServiceContract]
    [System.ServiceModel.XmlSerializerFormat]
    public interface IBogartCompoesyInterconnect
    {
        // project info and control
        [System.ServiceModel.OperationContract]
        ProjectInfo GetProjectInfo();

        // bogart import
        [System.ServiceModel.OperationContract]
        bool ImportPossible();

        /// <summary>
        /// Reports success as a bool instead of faulting, so a refused start reaches the caller as
        /// false.
        /// </summary>
        [System.ServiceModel.OperationContract]
        bool ImportStart(string pipe_name, bool video, int avr_length);

        [System.ServiceModel.OperationContract]
        void ImportEnd();

        [System.ServiceModel.OperationContract]
        void ImportSetText1(string text);

        [System.ServiceModel.OperationContract]
        void ImportSetLevelAdd(int value);
    }
}
