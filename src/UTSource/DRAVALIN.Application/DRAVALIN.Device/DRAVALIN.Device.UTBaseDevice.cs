/*
 * Defines the base for every device: a name, an Active flag that only derived classes can set, and
 * a default Initiate that marks the device active and returns true. It also declares the creator
 * interface through which a host obtains device instances.
 */
using System;
using DRAVALIN.CommonUtility;

namespace DRAVALIN.Device
{
    public abstract class UTBaseDevice : IDisposable
    {
        #region 屬性

        /// <summary>
        /// 裝置名稱 (PCI-DASK 的卡片型號)
        /// </summary>
        public string Name { get; set; }

        public bool Active { get; protected set; }

        #endregion

        #region 方法

        public virtual bool Initiate()
        {
            Active = true;
            return true;
        }

        public abstract void Dispose();

        public abstract iSetupForm GetSetupForm();

        #endregion
    }

    public interface UTDeviceCreatorInterface : IDisposable
    {
        UTBaseDevice CreateInstance();
    }
}
