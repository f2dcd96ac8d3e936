namespace Vallator.QUANOMEX.OWLSrv.Properties
{
    using System;

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Vallator.QUANOMEX.OWLSrv.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Alarm.
        /// </summary>
        internal static string SrvGen_Alarm
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Alarm", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Device.
        /// </summary>
        internal static string SrvGen_Device
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Device", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to new alarm(s).
        /// </summary>
        internal static string SrvGen_NewAlarms
        {
            get
            {
                return ResourceManager.GetString("SrvGen_NewAlarms", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to new warning(s).
        /// </summary>
        internal static string SrvGen_NewWarnings
        {
            get
            {
                return ResourceManager.GetString("SrvGen_NewWarnings", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Panel.
        /// </summary>
        internal static string SrvGen_Panel
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Panel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to System.
        /// </summary>
        internal static string SrvGen_System
        {
            get
            {
                return ResourceManager.GetString("SrvGen_System", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Warning.
        /// </summary>
        internal static string SrvGen_Warning
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Warning", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to Zone.
        /// </summary>
        internal static string SrvGen_Zone
        {
            get
            {
                return ResourceManager.GetString("SrvGen_Zone", resourceCulture);
            }
        }
    }
}
