/*
 * Pairs template folders with capture folders for the FAR and FRR tests and parses the finger
 * names those folders carry. GetFRRSource and GetFARSource both start from CheckFolder and wrap
 * each subfolder in a TemplateSampleInfo or CaptureSampleInfo, whose Path setter lists its .dat
 * files. Both drop folders with too few images and compare names after
 * GetFingerNameWhitoutEnvNumber strips an environment suffix. FRR pairs each template with
 * captures of the same finger, while FAR pairs each capture with templates of every other finger.
 * TemplateSampleInfo uses GetSubTypeFromFolderName to derive the finger position.
 */
using Torlanex.Warpper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Class IdentitySourceCollecter.
    /// </summary>
    public static class IdentitySourceCollecter
    {
        /// <summary>
        /// Checks the folder.
        /// </summary>
        /// <param name="errmsg">The errmsg.</param>
        /// <param name="templateFolders">The template folders.</param>
        /// <param name="sampleFolders">The sample folders.</param>
        /// <returns><c>true</c> if template and sample folders exist, <c>false</c> otherwise.</returns>
        public static bool CheckFolder(out string errmsg, out string[] templateFolders, out string[] sampleFolders)
        {
            // The outputs start as an empty message and null arrays, so on a false return callers
            // must read errmsg. templateFolders can already be filled when only the
            // sample-subfolder check fails.
            errmsg = "";
            templateFolders = null;
            sampleFolders = null;
            if (!Directory.Exists(Singleton<TestConfig>.Instance.FarFrrTemplatePath))
            {
                errmsg = "not capture any template image!";
                return false;
            }

            if (!Directory.Exists(Singleton<TestConfig>.Instance.FarFrrSamplePath))
            {
                errmsg = "not capture any sample image!";
                return false;
            }

            // Only direct subfolders are collected, and each one is treated as one finger.
            templateFolders = Directory.GetDirectories(Singleton<TestConfig>.Instance.FarFrrTemplatePath);
            if (templateFolders.Length == 0)
            {
                errmsg = "not capture any template image!";
                return false;
            }

            sampleFolders = Directory.GetDirectories(Singleton<TestConfig>.Instance.FarFrrSamplePath);
            if (sampleFolders.Length == 0)
            {
                errmsg = "not capture any sample image!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the FAR source.
        /// </summary>
        /// <param name="errmsg">The errmsg.</param>
        /// <returns>SampleInfo[].</returns>
        public static Dictionary<CaptureSampleInfo, List<TemplateSampleInfo>> GetFARSource(out string errmsg)
        {
            string[] templateFolders,
                sampleFolders;

            if (!CheckFolder(out errmsg, out templateFolders, out sampleFolders))
                return null;

            // Keys compare by FingerName. Folder names within one directory differ, so each
            // capture appears once.
            var result = new Dictionary<CaptureSampleInfo, List<TemplateSampleInfo>>();
            foreach (string sampleFolder in sampleFolders)
            {
                CaptureSampleInfo sInfo = new CaptureSampleInfo()
                {
                    Path = sampleFolder
                };
                // A capture with fewer than TestConfig.MinCaptureSampleCount images is logged and
                // left out.
                if (!sInfo.IsValid)
                {
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(
                        "Sample {0} contains image count less than {1}", sInfo.FingerName, TestConfig.MinCaptureSampleCount),
                        LogLevel.Warning);
                    continue;
                }

                List<TemplateSampleInfo> tList = new List<TemplateSampleInfo>();
                // Template folders are wrapped again for each capture. Each capture therefore gets
                // its own TemplateSampleInfo objects, and the template warnings repeat once per
                // capture.
                foreach (string item in templateFolders)
                {
                    TemplateSampleInfo tInfo = new TemplateSampleInfo()
                    {
                        Path = item
                    };
                    if (!tInfo.IsValid)
                    {
                        Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(
                            "Template {0} contains image count less than {1}", tInfo.FingerName, TestConfig.MinTemplateSampleCount),
                            LogLevel.Warning);
                        continue;
                    }

                    /*
                     * 指纹样本文件夹名：左右手拇指 L1 R1
                     * 指纹样本中，指纹图像文件夹命名：左手拇指编号为L1 #左，#拇指; 右手拇指编号为R1 #右 #拇指
                     * 指纹登记文件中，当环境数目大于1时，文件命名为 L1_001 #左手，#拇指；当环境数目等于1时文件命名为 R3 #右手，#无名指
                     * 由于该环境数目引入，导致登记文件夹和样本文件夹中指纹名称不相同，比较时需归到同一个环境下
                     * 右手 拇指 食指：1 2
                     * 左右手：0代表右手，1代表左手
                     */

                    string sampleFingerName = IdentitySourceCollecter.GetFingerNameWhitoutEnvNumber(sInfo.FingerName);
                    string tFingerName = IdentitySourceCollecter.GetFingerNameWhitoutEnvNumber(tInfo.FingerName);
                    // FAR keeps only templates of a different finger, which are the impostor
                    // pairs.
                    if (!sampleFingerName.Equals(tFingerName))
                    {
                        tList.Add(tInfo);
                    }
                }
                // A capture with no valid template of another finger is dropped.
                if (tList.Count > 0)
                    result.Add(sInfo, tList);
            }
            return result;
        }

        /// <summary>
        /// 得到FRR样本集.
        /// </summary>
        /// <param name="errmsg">The errmsg.</param>
        /// <returns>SampleInfo[][].</returns>
        public static Dictionary<TemplateSampleInfo, List<CaptureSampleInfo>> GetFRRSource(out string errmsg)
        {
            string[] templateFolders, sampleFolders;
            if (!CheckFolder(out errmsg, out templateFolders, out sampleFolders))
                return null;

            Dictionary<TemplateSampleInfo, List<CaptureSampleInfo>> result =
                new Dictionary<TemplateSampleInfo, List<CaptureSampleInfo>>();
            foreach (string tFolderName in templateFolders)
            {
                var list = new List<CaptureSampleInfo>();
                TemplateSampleInfo tInfo = new TemplateSampleInfo()
                {
                    Path = tFolderName
                };
                // A template with fewer than TestConfig.MinTemplateSampleCount images is skipped
                // before any capture is examined.
                if (!tInfo.IsValid)
                {
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(
                            "Template {0} contains image count less than {1}", tInfo.FingerName, TestConfig.MinTemplateSampleCount),
                            LogLevel.Warning);
                    continue;
                }

                // Each valid capture is checked against this template, so the capture warnings
                // repeat once per template.
                foreach (string item in sampleFolders)
                {
                    CaptureSampleInfo sInfo = new CaptureSampleInfo()
                    {
                        Path = item
                    };
                    if (!sInfo.IsValid)
                    {
                        Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(
                            "Sample {0} contains image count less than {1}", sInfo.FingerName, TestConfig.MinCaptureSampleCount),
                            LogLevel.Warning);
                        continue;
                    }

                    /*
                     * 指纹样本文件夹名：左右手拇指 L1 R1
                     * 指纹样本中，指纹图像文件夹命名：左手拇指编号为L1 #左，#拇指; 右手拇指编号为R1 #右 #拇指
                     * 指纹登记文件中，当环境数目大于1时，文件命名为 L1_001 #左手，#拇指；当环境数目等于1时文件命名为 R3 #右手，#无名指
                     * 由于该环境数目引入，导致登记文件夹和样本文件夹中指纹名称不相同，比较时需归到同一个环境下
                     * 右手 拇指 食指：1 2
                     * 左右手：0代表右手，1代表左手
                     */

                    string sampleFingerName = IdentitySourceCollecter.GetFingerNameWhitoutEnvNumber(sInfo.FingerName);
                    string tFingerName = IdentitySourceCollecter.GetFingerNameWhitoutEnvNumber(tInfo.FingerName);
                    // FRR keeps only captures of the same finger once the environment suffix is
                    // removed, which are the genuine pairs.
                    if (sampleFingerName.Equals(tFingerName))
                    {
                        list.Add(sInfo);
                    }
                }
                // Templates with no matching capture are left out, so the FRR activity never
                // receives an empty capture list.
                if (list.Count > 0)
                    result.Add(tInfo, list);
            }
            return result;
        }

        /// <summary>
        /// Gets the sub type from folder name.
        /// </summary>
        /// <param name="fingerName">Name of the finger.</param>
        /// <returns>MSubType.</returns>
        /// <exception cref="System.ArgumentException">fingerName</exception>
        public static WinBioBiometricSubType GetSubTypeFromFolderName(string fingerName)
        {
            string fingerCode = "";
            // With an underscore, the finger code is the third '_' part, so the name needs at
            // least three parts. Without one, the code is the last two characters.
            if (fingerName.Contains('_'))
            {
                var parts = fingerName.Split('_');
                fingerCode = parts[2];

            }
            else
                fingerCode = fingerName.Substring(fingerName.Length - 2, 2);
            // L codes add 5 and R codes are used as they are, which gives the Windows Biometric
            // Framework positions. R1 to R5 map to 1 to 5 (right thumb to right little finger) and
            // L1 to L5 map to 6 to 10. For example, "L2" gives 7. Any other first letter, or a
            // rest that is not a number, raises an exception.
            if (fingerCode.StartsWith("L", StringComparison.InvariantCultureIgnoreCase))
            {
                return (WinBioBiometricSubType)(int.Parse(fingerCode.Remove(0, 1)) + 5);
            }
            else if (fingerCode.StartsWith("R", StringComparison.InvariantCultureIgnoreCase))
            {
                return (WinBioBiometricSubType)int.Parse(fingerCode.Remove(0, 1));
            }
            throw new ArgumentException("fingerName");
        }

        /// <summary>
        /// Gets the name of the finger named string.
        /// </summary>
        /// <param name="partFileName">Name of the part file.</param>
        /// <returns>System.String.</returns>
        public static string GetFingerNamedString(string partFileName)
        {
            // Returns the text before the first backslash. A string without one makes IndexOf
            // return -1, and Substring then throws.
            int index = partFileName.IndexOf('\\');
            return partFileName.Substring(0, index);
        }

        /// <summary>
        /// Gets the name of the finger name whitout env number.
        /// </summary>
        /// <param name="fingerName">Name of the finger.</param>
        /// <returns>System.String.</returns>
        /// <exception cref="System.ArgumentException">fingerName</exception>
        public static string GetFingerNameWhitoutEnvNumber(string fingerName)
        {
            // One or three '_' parts are returned unchanged, four parts lose the last one, and any
            // other count throws. For example, "a_b_c_002" becomes "a_b_c", which then compares
            // equal to the three-part name "a_b_c".
            string[] fingerInfos = fingerName.Split('_');
            switch (fingerInfos.Length)
            {
                case 1:
                    return fingerName;
                case 3:
                    return fingerName;
                case 4:
                    return string.Format("{0}_{1}_{2}", fingerInfos[0], fingerInfos[1], fingerInfos[2]);
                default:
                    throw new ArgumentException("fingerName");
            }
        }
    }
}
