/*
 * Queries stored templates, either their count in one request or their GUIDs and subtypes, which
 * the device returns in pages that StartCore joins into one reply. Any other action type throws
 * NotSupportedException, and the class is marked obsolete.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    [Obsolete("Not Used")]
    public class TemplateActivity : Activity
    {
        private TemplateSendData sendData;

        /// <summary>
        /// The initializer runs before the constructor body, so the buffer starts with QuerySize;
        /// SendParameters copies the current ActionType on each read, so a change after
        /// construction still applies.
        /// </summary>
        public TemplateActionType ActionType { get; set; } = TemplateActionType.QuerySize;

        public TemplateActivity()
        {
            sendData = new TemplateSendData()
            {
                ControlType = ControlType,
                ActionType = ActionType
            };
        }

        public override string Name
        {
            get { return "TemplateActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return ControlType.Template; }
        }

        protected override SendData SendParameters
        {
            get
            {
                sendData.ActionType = ActionType;
                return sendData;
            }
        }

        protected override bool StartCore()
        {
            if (ActionType == TemplateActionType.QueryGuid)
            {
                var gList = new List<System.Guid>();
                var subList = new List<WinBioBiometricSubType>();
                TemplateReceiveData receiveDataTmp;
                // Each request returns TemplateSize entries, and requests repeat until the
                // collected count reaches TotalTemplateSize. Example: a total of 5 returned as
                // pages of 3 and 2 takes two requests. At least one request is always sent.
                do
                {
                    var rtn = base.StartCore();
                    receiveDataTmp = ReceiveParameters as TemplateReceiveData;
                    if (!rtn)
                    {
                        receiveDataTmp.TemplateGuid = new Guid[0];
                        return false;
                    }
                    for (int i = 0; i < receiveDataTmp.TemplateSize; i++)
                    {
                        gList.Add(receiveDataTmp.TemplateGuid[i]);
                        subList.Add(receiveDataTmp.SubType[i]);
                    }
                } while (gList.Count < receiveDataTmp.TotalTemplateSize);

                // The last page's reply becomes the result, with its arrays replaced by the full
                // lists.
                var receiveData = ReceiveParameters as TemplateReceiveData;
                if (receiveData != null)
                {
                    receiveData.TemplateGuid = gList.ToArray();
                    receiveData.SubType = subList.ToArray();
                }

                return true;
            }
            else if(ActionType == TemplateActionType.QuerySize)
            {
                return base.StartCore();
            }
            throw new NotSupportedException();
        }

        public override WinBioComponent Target
        {
            get
            {
                return WinBioComponent.Coverage;
            }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return receiveParameters.OperationStatus == WinBioErrorCode.S_OK;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<TemplateReceiveData>(buffer);
        }
    }
}
