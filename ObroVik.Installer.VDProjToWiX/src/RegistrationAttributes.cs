using System;
using System.Globalization;
using System.IO;
using Microsoft.VisualStudio.Shell;

namespace ObroVik.Installer.VDProjToWiX
{
    /// <summary>
    /// Registers the package itself: Packages\{guid} in the Visual Studio hive, with the class
    /// that implements it, the COM server (mscoree.dll) and the assembly's code base.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ADXPackageRegistrationAttribute : RegistrationAttribute
    {
        /// <summary>
        /// True when the package keeps all its resources (menus, product name, icon) in the managed
        /// assembly; otherwise a SatelliteDll key names the native UI dll beside it.
        /// </summary>
        public bool UseManagedResourcesOnly { get; set; }

        public override void Register(RegistrationContext context)
        {
            Type t = context.ComponentType;
            context.Log.WriteLine(string.Format(CultureInfo.InvariantCulture, "Package: {0} {1}", t.FullName, t.GUID.ToString("B")));
            using (Key packageKey = context.CreateKey(GetPackageRegKeyPath(t.GUID)))
            {
                packageKey.SetValue(string.Empty, t.Name);
                packageKey.SetValue("InprocServer32", context.InprocServerPath);
                packageKey.SetValue("Class", t.FullName);
                if (context.RegistrationMethod == RegistrationMethod.CodeBase)
                {
                    packageKey.SetValue("CodeBase", context.CodeBase);
                }
                else
                {
                    packageKey.SetValue("Assembly", t.Assembly.FullName);
                }
                if (!UseManagedResourcesOnly)
                {
                    using (Key satelliteKey = packageKey.CreateSubkey("SatelliteDll"))
                    {
                        satelliteKey.SetValue("Path", context.ComponentPath);
                        satelliteKey.SetValue("DllName", Path.GetFileNameWithoutExtension(t.Assembly.Location) + "UI.dll");
                    }
                }
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(GetPackageRegKeyPath(context.ComponentType.GUID));
        }
    }

    /// <summary>
    /// Registers the package's command table: a value {package guid} = ", resourceID, version"
    /// under Menus, which Visual Studio merges into its menus.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ADXProvideMenuResourceAttribute : RegistrationAttribute
    {
        private readonly string resourceID;
        private readonly int version;

        public ADXProvideMenuResourceAttribute(string resourceID, int version)
        {
            this.resourceID = resourceID;
            this.version = version;
        }

        public override void Register(RegistrationContext context)
        {
            context.Log.WriteLine(string.Format(CultureInfo.InvariantCulture, "Menu resource: {0}, version {1}", resourceID, version));
            using (Key menusKey = context.CreateKey("Menus"))
            {
                menusKey.SetValue(context.ComponentType.GUID.ToString("B"), string.Format(CultureInfo.InvariantCulture, ", {0}, {1}", resourceID, version));
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveValue("Menus", context.ComponentType.GUID.ToString("B"));
        }
    }

    /// <summary>
    /// Makes Visual Studio load the package when the given UI context becomes active:
    /// AutoLoadPackages\{context} gets the value {package guid} = 0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class ADXProvideAutoLoadAttribute : RegistrationAttribute
    {
        private readonly Guid loadGuid;

        public ADXProvideAutoLoadAttribute(string cmdUIContextGuid)
        {
            loadGuid = new Guid(cmdUIContextGuid);
        }

        private string AutoLoadKey
        {
            get
            {
                return "AutoLoadPackages\\" + loadGuid.ToString("B");
            }
        }

        public override void Register(RegistrationContext context)
        {
            context.Log.WriteLine(string.Format(CultureInfo.InvariantCulture, "Auto load: {0}", loadGuid.ToString("B")));
            using (Key autoLoadKey = context.CreateKey(AutoLoadKey))
            {
                autoLoadKey.SetValue(context.ComponentType.GUID.ToString("B"), 0);
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveValue(AutoLoadKey, context.ComponentType.GUID.ToString("B"));
            context.RemoveKeyIfEmpty(AutoLoadKey);
        }
    }

    /// <summary>
    /// Lists the product in Visual Studio's About box and splash screen:
    /// InstalledProducts\name with the product name, details, product id and logo, all resolved
    /// from the package's resources ("#110" is resource 110).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public sealed class ADXInstalledProductRegistrationAttribute : RegistrationAttribute
    {
        private readonly string productName;
        private readonly string productDetails;
        private readonly string productId;

        public ADXInstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
            this.productName = productName;
            this.productDetails = productDetails;
            this.productId = productId;
        }

        /// <summary>
        /// The resource id of the product's icon (LogoID "#id"); 0 for none.
        /// </summary>
        public int IconResourceID { get; set; }

        /// <summary>
        /// The name of the product's key; the product name when not set.
        /// </summary>
        public string LanguageIndependentName { get; set; }

        private string ProductKey
        {
            get
            {
                return "InstalledProducts\\" + (string.IsNullOrEmpty(LanguageIndependentName) ? productName : LanguageIndependentName);
            }
        }

        public override void Register(RegistrationContext context)
        {
            context.Log.WriteLine(string.Format(CultureInfo.InvariantCulture, "Installed product: {0}", ProductKey));
            using (Key productKey = context.CreateKey(ProductKey))
            {
                productKey.SetValue(string.Empty, productName);
                productKey.SetValue("Package", context.ComponentType.GUID.ToString("B"));
                productKey.SetValue("ProductDetails", productDetails);
                productKey.SetValue("PID", productId);
                if (IconResourceID != 0)
                {
                    productKey.SetValue("LogoID", "#" + IconResourceID.ToString(CultureInfo.InvariantCulture));
                }
                productKey.SetValue("UseInterface", 0);
            }
        }

        public override void Unregister(RegistrationContext context)
        {
            context.RemoveKey(ProductKey);
        }
    }
}
