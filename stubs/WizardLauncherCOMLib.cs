// Stand-in for WizardLauncherCOMLib, the COM server of the enrollment wizard launcher,
// which exists only on Windows. The fingerprint sensor is a device: here it is present
// when the environment variable UPEK_SENSOR_PRESENT is "1".
using System;

namespace WizardLauncherCOMLib
{
    public class StartWizardClass
    {
        public bool IsUpekSensorPresent()
        {
            return Environment.GetEnvironmentVariable("UPEK_SENSOR_PRESENT") == "1";
        }
    }
}
