/*
 * Hands out UTPCIDask devices through the UTDeviceCreatorInterface contract; Dispose is empty, so
 * the finalizer calling it has no effect.
 */
using System;
using System.Runtime.InteropServices;
using DRAVALIN;
using DRAVALIN.Device;

namespace DRAVALIN.Device
{
    [Guid("76306A34-84D1-4491-A816-E83BEC9F3ECB")]
    public class PCIDaskCreator : UTDeviceCreatorInterface
    {
        public PCIDaskCreator()
        {

        }
        #region [Base function]
        public void Dispose()
        {

        }
        ~PCIDaskCreator()
        {
            Dispose();
        }
        #endregion

        /// <summary>
        /// Each call returns a separate new object; nothing is cached.
        /// </summary>
        public UTBaseDevice CreateInstance()
        {
            //產生Device 物件
            return new UTPCIDask();
        }
    }
}
