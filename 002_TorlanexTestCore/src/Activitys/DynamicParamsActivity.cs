/*
 * Requests the device's dynamic parameters and, on an ordinary run, copies them into the
 * TestConfig and Fingerprint singletons before reloading custom settings. IsEnrollFull reuses the
 * same request only to read the enroll-full flag. The static isQueryEnrollFull marks that query so
 * Start skips the write-back while it runs.
 */
using WinBioNET.Enums;
using Torlanex.Warpper;

namespace Torlanex.TestCore.Activitys
{
    public sealed class DynamicParamsActivity : Activity
    {
        private SendData sendData;

        /// <summary>
        /// True only while an IsEnrollFull query runs; reset in finally even when the request
        /// throws.
        /// </summary>
        static bool isQueryEnrollFull = false;

        public DynamicParamsActivity()
        {
            sendData = new SendData()
            {
                ControlType = ControlType.DynamicParams
            };
        }

        public override string Name
        {
            get { return "DynamicParams"; }
        }

        public override ControlType ControlType
        {
            get
            {
                return ControlType.DynamicParams;
            }
        }

        protected override SendData SendParameters
        {
            get
            {
                return sendData;
            }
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
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.S_OK;
        }

        /// <summary>
        /// Each read sends a fresh request. It checks IsNewUnifiedCode on the DynamicParams stored
        /// by an earlier Start, and returns false without a request when that flag is off, and
        /// false when Start fails or the reply is not a DynamicParamsReceiveData.
        /// </summary>
        public static bool IsEnrollFull
        {
            get
            {
                if (!Singleton<TestConfig>.Instance.DynamicParams.IsNewUnifiedCode)
                {
                	return false;
                }
                
                isQueryEnrollFull = true;

                try
                {
                    DynamicParamsActivity act = new DynamicParamsActivity();
                    if (act.Start())
                    {
                        DynamicParamsReceiveData result = act.ReceiveParameters as DynamicParamsReceiveData;

                        if (result == null)
                        {
                            return false;
                        }

                        return result.IsEnrollFull;
                    }
                    return false;
                }
                finally
                {
                    isQueryEnrollFull = false;
                }
            }
        }

        public override bool Start()
        {
            var result = base.Start();
            if (result)
            {
                var receiveData = this.ReceiveParameters as DynamicParamsReceiveData;
                // Skipped during an IsEnrollFull query, so that query leaves the configuration
                // unchanged.
                if(!isQueryEnrollFull && receiveData != null)
                {
                    Singleton<TestConfig>.Instance.MinImageQualityValue = receiveData.Quality;
                    Singleton<TestConfig>.Instance.MinImageCoverageValue = receiveData.Coverage;
                    // SGX_Env maps 1 to true and 0 to false; any other value stores null.
                    if (receiveData.SGX_Env == 1)
                    {
                        Singleton<TestConfig>.Instance.IsSGXEnvironment = true;
                    }
                    else if (receiveData.SGX_Env == 0)
                    {
                        Singleton<TestConfig>.Instance.IsSGXEnvironment = false;
                    }
                    else
                    {
                        Singleton<TestConfig>.Instance.IsSGXEnvironment = null;
                    }
                    // Only a Support_FRR of exactly 1 enables FRR.
                    Singleton<TestConfig>.Instance.IsSupportFRR = receiveData.Support_FRR == 1 ? true : false;
                    Singleton<TestConfig>.Instance.IsSupportGPIO = receiveData.SupportGPIO;
                    Singleton<Fingerprint>.Instance.OutputRawData = receiveData.OutputRawData;
                    Singleton<Fingerprint>.Instance.IsNeedPreProcessor = receiveData.IsNeedPreProcessor;
                    Singleton<TestConfig>.Instance.IsSupportPreprocessor = receiveData.IsNeedPreProcessor;
                    Singleton<TestConfig>.Instance.IsSupportCaliParameter = receiveData.SupportCalibrateParameter;
                    // The whole reply is kept; IsEnrollFull later reads IsNewUnifiedCode from it.
                    Singleton<TestConfig>.Instance.DynamicParams = receiveData;
                    Singleton<TestConfig>.Instance.LoadCustomSetting();
                }
            }

            return result;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<DynamicParamsReceiveData>(buffer);
        }
    }
}
