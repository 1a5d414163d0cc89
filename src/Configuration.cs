/*
 * Configuration shapes: a private device list, and one private on/off flag for each sign-in method
 * (push, passcode, text, link, call, bypass code, hardware token).
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SydeRio
{
    class DeviceConfiguration
    {
        public DeviceConfiguration()
        {
        }

        private List<string> devices;
    }
    public class PolicyConfiguration
    {
        private bool push;
        private bool passcode;
        private bool text;
        private bool link;
        private bool call;
        private bool bypassCode;
        private bool hardwareToken;
        public PolicyConfiguration()
        {

        }
    }
}
