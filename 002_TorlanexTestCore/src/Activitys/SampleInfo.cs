using System;
using System.Collections.Generic;
using System.IO;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Class SampleInfo.
    /// </summary>
    [Serializable]
    public abstract class SampleInfo
    {
        /// <summary>
        /// The path
        /// </summary>
        protected string path;

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public abstract bool IsValid { get; }
        /// <summary>
        /// Gets the name of the finger.
        /// </summary>
        /// <value>The name of the finger.</value>
        public string FingerName { get; protected set; }
        /// <summary>
        /// Gets the files.
        /// </summary>
        /// <value>The files.</value>
        public string[] Files { get; protected set; }
        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public virtual string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
                var lastIndex = path.LastIndexOf('\\');
                FingerName = path.Remove(0, lastIndex + 1);
                Files = Directory.GetFiles(path, "*.dat");
            }
        }

        /// <summary>
        /// Returns the hash code of the finger name.
        /// </summary>
        /// <returns>A hash code for the current <see cref="T:System.Object" />.</returns>
        public override int GetHashCode()
        {
            return FingerName.GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>A <see cref="System.String" /> that represents this instance.</returns>
        public override string ToString()
        {
            return FingerName;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            if (this.GetType() != obj.GetType())
                return false;
            if (!(obj is SampleInfo))
                return false;
            if ((obj as SampleInfo).FingerName.Equals(FingerName))
                return true;

            return false;
        }
    }

    /// <summary>
    /// Class TemplateSampleInfo.
    /// </summary>
    [Serializable]
    public class TemplateSampleInfo : SampleInfo
    {
        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance holds at least 8 samples; otherwise, <c>false</c>.</value>
        public override bool IsValid
        {
            get
            {
                return Files != null && Files.Length >= TestConfig.MinTemplateSampleCount;
            }
        }

        /// <summary>
        /// Gets the type of the sub.
        /// </summary>
        /// <value>The type of the sub.</value>
        public WinBioBiometricSubType SubType { get; private set; }

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>The path.</value>
        public override string Path
        {
            get
            {
                return path;
            }
            set
            {
                path = value;
                var lastIndex = path.LastIndexOf('\\');
                FingerName = path.Remove(0, lastIndex + 1);
                Files = Directory.GetFiles(path, "*.dat");
                SubType = IdentitySourceCollecter.GetSubTypeFromFolderName(FingerName);
            }
        }
        /// <summary>
        /// Gets or sets the regist identity.
        /// </summary>
        /// <value>The regist identity.</value>
        public Guid? RegistIdentity { get; set; }

        /// <summary>
        /// 匹配结果集.
        /// </summary>
        public List<FrrFarReceiveData> FARResult { get; } = new List<FrrFarReceiveData>();
    }

    /// <summary>
    /// Class CaptureSampleInfo.
    /// </summary>
    [Serializable]
    public class CaptureSampleInfo : SampleInfo
    {
        ///<remarks>Gets a value indicating whether this instance holds at least 15 samples.</remarks>
        public override bool IsValid
        {
            get
            {
                return Files != null && Files.Length >= TestConfig.MinCaptureSampleCount;
            }
        }

        /// <summary>
        /// 比较结果集.
        /// </summary>
        /// <remarks>FRR测试专用项（在FAR测试中，此集合不使用）</remarks>
        public List<FrrFarReceiveData> FRRResult { get; } = new List<FrrFarReceiveData>();
    }
}
