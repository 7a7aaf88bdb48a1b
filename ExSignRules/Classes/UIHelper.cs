/*
 * Two independent helpers. One does a depth-first search of a WPF visual tree for an element of a
 * given type, optionally with a given name. The other wraps the Win32 ChangeServiceConfig call so
 * that it changes only a service's start type.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Media;

namespace ExSignRules
{
    public static class UIHelper
    {
        /// <summary>
        /// The first element of type T named childName below parent in the visual tree, searched
        /// depth first; null when there is none.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            if (parent == null)
            {
                return null;
            }
            // Each child is tested before its own subtree is searched, so a match deep under the
            // first child wins over a later sibling.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                // A null or empty childName matches any element of type T. A named match needs the
                // child to be a FrameworkElement, because other visual objects give null here.
                if (child is T && (string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName))
                {
                    return (T)child;
                }
                T found = FindChild<T>(child, childName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public static class ServiceHelper
    {
        /// <summary>
        /// Passing this value for a setting tells ChangeServiceConfig to leave that setting
        /// unchanged.
        /// </summary>
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(SafeHandle hService, uint nServiceType, uint nStartType, uint nErrorControl,
            string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName,
            string lpPassword, string lpDisplayName);

        /// <summary>
        /// Sets the start type of an installed service.
        /// </summary>
        public static void ChangeStartMode(ServiceController service, ServiceStartMode mode)
        {
            // ServiceStartMode values (Boot 0, System 1, Automatic 2, Manual 3, Disabled 4) equal
            // the Win32 start-type codes, so the cast passes them straight through. The nulls and
            // IntPtr.Zero leave path, group, tag, dependencies, account, password and display name
            // as they are.
            if (!ChangeServiceConfig(service.ServiceHandle, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null))
            {
                // SetLastError on the import keeps the Win32 error code, so the exception carries
                // the reason the call failed.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
    }
}
