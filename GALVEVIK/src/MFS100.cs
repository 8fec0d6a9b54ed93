/*
 * Wraps a native fingerprint-scanner library in a managed class that writes the native DLLs out of
 * embedded resources, watches Plug and Play events through WMI, and exposes calls to initialise,
 * capture, match and convert images. Init has to succeed before any capture, because it sizes the
 * shared unmanaged frame buffer, the reusable bitmap and the grey palette from the device's width
 * and height. StartCapture polls frames on a background worker until the quality passes or the
 * time runs out, and reports through OnPreview and OnCaptureCompleted. AutoCapture instead blocks
 * inside one native call that sends preview frames back through a callback. Unmanaged buffers come
 * from AllocHGlobal and are released in finally blocks, Uninit or Dispose, while failures are
 * appended to an hourly log file in the temp directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Drawing.Imaging;
using System.Diagnostics;

using System.Resources;
using System.Reflection;

using System.Web;
using System.Windows.Forms;
using System.Management;

namespace GALVEVIK
{
    /// <summary>
    /// Dispose releases the two frame buffers kept between Init calls and shuts down both WMI
    /// watchers created in the constructor.
    /// </summary>
    public class MFS100 : IDisposable
    {
        public delegate void OnPreviewDataHandler(FingerData fingerprintData);
        public delegate void OnCaptureCompletedHandler(bool status, int errorCode, string errorMsg, FingerData fingerprintData);

        public event OnPreviewDataHandler OnPreview;
        public event OnCaptureCompletedHandler OnCaptureCompleted;

        #region ---------------------- Variables------------------------

        /// <summary>
        /// Grey palette built by InitDevice and assigned to every 8bpp bitmap made here, so a pixel
        /// byte v shows as colour (v,v,v); it is null before Init and after Uninit.
        /// </summary>
        ColorPalette pal;
        /// <summary>
        /// Key kept as Base64 text so the string and byte-array overloads share one field;
        /// InitDevice decodes it, and an empty value selects the native init overload that takes no
        /// key.
        /// </summary>
        private string UnLockKey = "";

        /// <summary>
        /// Starts as an empty DeviceInfo, is set to null at the start of every InitDevice and is
        /// filled again only when native init returns 0.
        /// </summary>
        DeviceInfo deviceInfo = null;

        /// <summary>
        /// Holds the result or preview being built, and is reused across preview callbacks within
        /// one capture; ImageCallback and AutoCapture replace it at the start.
        /// </summary>
        FingerData fingerData = null;
        /// <summary>
        /// Shared 8bpp bitmap sized in InitDevice and overwritten with each frame; completed
        /// results receive a Clone so that later frames do not change them.
        /// </summary>
        private Bitmap bitmap;
        /// <summary>
        /// Managed staging array of _rawSize bytes, used to copy FinalFrame into the bitmap's
        /// locked pixel memory.
        /// </summary>
        private byte[] rawdata;
        /// <summary>
        /// Loop flag for the worker; StopCapture sets it, and the worker sets it itself on timeout,
        /// error or an accepted frame.
        /// </summary>
        private bool stop = false;
        /// <summary>
        /// True only while the worker thread is inside its loop; StopCapture uses it to decide
        /// whether there is anything to wait for.
        /// </summary>
        private bool isrunning = false;
        private int _Width = 0;
        private int _Height = 0;

        /// <summary>
        /// Unmanaged buffer of _rawSize bytes that holds the current frame; GetFrame, AutoCapture
        /// and the extraction calls all read or write it, so it must exist, which needs a
        /// successful Init, before any capture.
        /// </summary>
        IntPtr FinalFrame = IntPtr.Zero;
        /// <summary>
        /// Unmanaged buffer of _rawSize + 1078 bytes, allocated in InitDevice and passed only to
        /// the native AutoCapture.
        /// </summary>
        IntPtr BitmapImageData = IntPtr.Zero;
        /// <summary>
        /// Per-capture output buffers; they are fields so that the finally blocks of AutoCapture
        /// and ImageCallback can release them and reset them to zero.
        /// </summary>
        IntPtr ptrIsoTemplate = IntPtr.Zero;
        IntPtr ptrAnsiTemplate = IntPtr.Zero;
        IntPtr ptrIsoImage = IntPtr.Zero;
        IntPtr ptrWsqImage = IntPtr.Zero;

        /// <summary>
        /// Width times height in bytes, one byte per pixel; it is zero until Init succeeds.
        /// </summary>
        int _rawSize = 0;

        /// <summary>
        /// Minimum quality the worker accepts; StartCapture overwrites it on each call.
        /// </summary>
        private int _Quality = 60;
        /// <summary>
        /// Capture time limit in milliseconds; a value of zero or less means the worker never times
        /// out.
        /// </summary>
        private int _TimeOut = 10000;

        private bool _ShowPreview = false;

        /// <summary>
        /// Signalled by the worker as it exits, so that StopCapture can block until the loop has
        /// really ended.
        /// </summary>
        AutoResetEvent myevent;
        Thread myWorker;
        /// <summary>
        /// One-shot timer that runs CheckDevice once after start-up.
        /// </summary>
        System.Threading.Timer timer;

        /// <summary>
        /// Measures time since StartCapture; it only runs when a positive timeout is set, so with
        /// no limit ElapsedMilliseconds stays at zero.
        /// </summary>
        Stopwatch watch = new Stopwatch();

        #endregion ------------------- Variables -------------------------

        #region ------------------- Constructor -------------------------

        /// <summary>
        /// Native DLL extraction comes first so that the later native calls can find the libraries;
        /// a failed extraction is ignored here and shows up later as a failing native call.
        /// </summary>
        public MFS100()
        {
            UnLockKey = "";

            try
            {
                ExtractNativeLibs();
            }
            catch (Exception ex)
            {

            }

            // Placeholder so GetDeviceInfo returns an empty object, not null, until InitDevice
            // runs.
            deviceInfo = new DeviceInfo();
            myevent = new AutoResetEvent(false);

            // Both watchers are started from the constructor, so attach and detach handling begins
            // as soon as the object exists, even before any caller calls Init.
            StartDetectionAddMFS100();
            StartDetectionRemoveMFS100();

            // Create a one-shot timer that fires after two seconds.
            try
            {
                // WMI creation events only fire when a device appears, so a scanner that is
                // already plugged in at start-up raises none; this delayed CheckDevice call covers
                // that case.
                timer = new System.Threading.Timer(CheckDevice, null, TimeSpan.FromMilliseconds(2000), TimeSpan.FromMilliseconds(-1));
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.Constructor: " + ex.ToString());
            }
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so extraction, watchers and timer are
        /// already running before the key is stored.
        /// </summary>
        public MFS100(string key) : this()
        {
            // A null or empty key leaves the object in keyless mode, in which InitDevice calls the
            // native init without a key.
            if (key is null || key.Length <= 0)
            {
                UnLockKey = "";
            }
            else
            {
                // Stored unchanged; it must be valid Base64, or InitDevice returns
                // MFS100_E_INVALID_KEY instead of calling the device.
                UnLockKey = key;
            }
        }

        public MFS100(byte[] key) : this()
        {
            if (key is null || key.Length <= 0)
            {
                UnLockKey = "";
            }
            else
            {
                // Encoding to Base64 lets InitDevice decode both key forms the same way; for
                // example, the bytes {1,2,3} become "AQID" and decode back to the same three
                // bytes.
                UnLockKey = Convert.ToBase64String(key);
            }
        }

        #endregion ----------------- Constructor -------------------------

        #region ---------------------- Events --------------------------

        /// <summary>
        /// Caption of the last Plug and Play device created or deleted; both WMI handlers overwrite
        /// it on every event, not only for the scanner.
        /// </summary>
        private string USBDeviceName = "";

        public delegate void OnMFS100AttachedHandler();
        public delegate void OnMFS100DetachedHandler();

        private OnMFS100AttachedHandler m_onMFS100AttachedHandler;
        private OnMFS100DetachedHandler m_onMFS100DetachedHandler;

        public event OnMFS100AttachedHandler OnMFS100Attached
        {
            add
            {
                // Lock-free add: it reads the current delegate, builds the combined list, and
                // swaps it in only if the field still holds what was read; if another thread
                // changed the field meanwhile, CompareExchange returns the new value and the loop
                // retries with it.
                OnMFS100AttachedHandler handler = m_onMFS100AttachedHandler;
                OnMFS100AttachedHandler comparand;
                do
                {
                    comparand = handler;
                    // Delegate.Combine returns a new invocation list, so the existing list seen by
                    // concurrent invokers is never changed in place.
                    OnMFS100AttachedHandler value2 = (OnMFS100AttachedHandler)Delegate.Combine(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnMFS100AttachedHandler>(ref m_onMFS100AttachedHandler, value2, comparand);
                }
                while ((handler != comparand));
            }
            remove
            {
                // Same compare-and-swap retry as add, using Delegate.Remove; removing a handler
                // that is not subscribed leaves the list unchanged.
                OnMFS100AttachedHandler handler = m_onMFS100AttachedHandler;
                OnMFS100AttachedHandler comparand;
                do
                {
                    comparand = handler;
                    OnMFS100AttachedHandler value2 = (OnMFS100AttachedHandler)Delegate.Remove(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnMFS100AttachedHandler>(ref m_onMFS100AttachedHandler, value2, comparand);
                }
                while ((handler != comparand));
            }
        }

        public event OnMFS100DetachedHandler OnMFS100Detached
        {
            add
            {
                // Same lock-free compare-and-swap pattern as the attach event, applied to the
                // detach handler list.
                OnMFS100DetachedHandler handler = m_onMFS100DetachedHandler;
                OnMFS100DetachedHandler comparand;
                do
                {
                    comparand = handler;
                    OnMFS100DetachedHandler value2 = (OnMFS100DetachedHandler)Delegate.Combine(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnMFS100DetachedHandler>(ref m_onMFS100DetachedHandler, value2, comparand);
                }
                while ((handler != comparand));
            }
            remove
            {
                OnMFS100DetachedHandler handler = m_onMFS100DetachedHandler;
                OnMFS100DetachedHandler comparand;
                do
                {
                    comparand = handler;
                    OnMFS100DetachedHandler value2 = (OnMFS100DetachedHandler)Delegate.Remove(comparand, value);
                    handler = System.Threading.Interlocked.CompareExchange<OnMFS100DetachedHandler>(ref m_onMFS100DetachedHandler, value2, comparand);
                }
                while ((handler != comparand));
            }
        }

        /// <summary>
        /// Any Plug and Play device creation triggers the handler; filtering down to the scanner
        /// happens afterwards in the handler by checking the caption.
        /// </summary>
        private void StartDetectionAddMFS100()
        {
            try
            {
                // WITHIN 2 makes WMI poll for new instances every two seconds, so an attach is
                // reported up to about two seconds late.
                WqlEventQuery q = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent " + " WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                m_MediaConnectWatcher = new ManagementEventWatcher();
                m_MediaConnectWatcher.EventArrived += new EventArrivedEventHandler(m_MediaConnectWatcher_EventDeviceAttached);
                m_MediaConnectWatcher.Query = q;
                m_MediaConnectWatcher.Start();
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.StartDetection.ex: " + ex.ToString());
            }
        }

        /// <summary>
        /// Mirror of the attach watcher for deletions; failures to start are only logged, and
        /// detach events are then never seen.
        /// </summary>
        private void StartDetectionRemoveMFS100()
        {
            try
            {
                // Same two-second polling as the creation query, this time for removed Plug and
                // Play entities.
                WqlEventQuery q = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent " + " WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'");
                m_MediaDisconnectWatcher = new ManagementEventWatcher();
                m_MediaDisconnectWatcher.EventArrived += new EventArrivedEventHandler(m_MediaDisconnectWatcher_EventDeviceRemoved);
                m_MediaDisconnectWatcher.Query = q;
                m_MediaDisconnectWatcher.Start();
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.StartDetectionRemoveMFS100.ex: " + ex.ToString());
            }
        }

        ManagementEventWatcher m_MediaConnectWatcher;
        ManagementEventWatcher m_MediaDisconnectWatcher;

        /// <summary>
        /// Runs on a WMI thread, not on the caller's thread, so Init and the attached handlers run
        /// there too.
        /// </summary>
        private void m_MediaConnectWatcher_EventDeviceAttached(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject eventObj = null;
                ManagementBaseObject targetInstance = null;
                eventObj = e.NewEvent;
                // TargetInstance is the Win32_PnPEntity that was created, and its Caption
                // identifies the device.
                targetInstance = (ManagementBaseObject)eventObj["TargetInstance"];

                // Only creation events are handled; any other event class falls through and is
                // ignored.
                switch (eventObj.ClassPath.ClassName)
                {
                    case "__InstanceCreationEvent":
                        // If the entity has no Caption value, ToString throws and the outer catch
                        // only logs the event.
                        USBDeviceName = targetInstance.Properties["Caption"].Value.ToString();

                        // The comparison ignores case through ToUpper, so "mfs100" and "MFS100"
                        // both match, but a caption with extra text does not.
                        if (USBDeviceName.ToUpper() == "MFS100")
                        {
                            try
                            {
                                WriteLog("MFS100.m_MediaConnectWatcher_EventDeviceAttached: MFS100 Attached");

                                try
                                {
                                    // Init runs before subscribers are told, so they can use the
                                    // device at once; an Init failure is swallowed, so the
                                    // attached event still fires.
                                    this.Init();
                                }
                                catch
                                {
                                }

                                m_onMFS100AttachedHandler();
                            }
                            catch
                            {
                            }
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.m_MediaConnectWatcher_EventDeviceAttached.ex: " + ex.ToString());
            }
        }

        /// <summary>
        /// Detach counterpart of the attach handler, and also runs on a WMI thread.
        /// </summary>
        private void m_MediaDisconnectWatcher_EventDeviceRemoved(object sender, EventArrivedEventArgs e)
        {
            try
            {
                ManagementBaseObject eventObj = null;
                ManagementBaseObject targetInstance = null;
                eventObj = e.NewEvent;
                targetInstance = (ManagementBaseObject)eventObj["TargetInstance"];

                switch (eventObj.ClassPath.ClassName)
                {
                    case "__InstanceDeletionEvent":
                        USBDeviceName = targetInstance.Properties["Caption"].Value.ToString();

                        // Same exact, case-insensitive caption match as on attach.
                        if (USBDeviceName.ToUpper() == "MFS100")
                        {
                            try
                            {
                                WriteLog("MFS100.m_MediaDisconnectWatcher_EventDeviceRemoved: MFS100 Removed");

                                try
                                {
                                    // Releases managed state and calls native uninit before the
                                    // detached handlers run; a failure here is swallowed, so the
                                    // detached event is still raised.
                                    this.Uninit();
                                }
                                catch
                                {
                                }

                                m_onMFS100DetachedHandler();
                            }
                            catch
                            {
                            }
                        }

                        break;
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.m_MediaDisconnectWatcher_EventDeviceRemoved.ex: " + ex.ToString());
            }
        }

        #endregion ----------------- Events --------------------------

        #region ---------------------- Functions -----------------------

        /// <summary>
        /// Returns the native version value as text; failures are rethrown as a plain Exception
        /// that carries the original's text.
        /// </summary>
        public string GetSDKVersion()
        {
            try
            {
                return NativeMethods.MFS100GetSDKVersion().ToString();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// The native call reports 0 for a connected device; any other return value gives false,
        /// and an exception is logged and rethrown.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                if (NativeMethods.MFS100DeviceConnected() == 0)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.IsConnected: " + ex.ToString());
                throw new Exception(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Uses whatever key is currently stored, whether it came from a constructor or from an
        /// earlier Init call.
        /// </summary>
        public int Init()
        {
            return InitDevice();
        }

        /// <summary>
        /// Replaces the stored key before initialising, so later keyless Init calls reuse this one.
        /// </summary>
        public int Init(byte[] key)
        {
            if (key is null || key.Length <= 0)
            {
                UnLockKey = "";
            }
            else
            {
                UnLockKey = Convert.ToBase64String(key);
            }

            return InitDevice();
        }

        /// <summary>
        /// Takes the key as Base64 text; text that cannot be decoded makes InitDevice return
        /// MFS100_E_INVALID_KEY.
        /// </summary>
        public int Init(string key)
        {
            if (key is null || key.Length <= 0)
            {
                UnLockKey = "";
            }
            else
            {
                UnLockKey = key;
            }

            return InitDevice();
        }

        /// <summary>
        /// Returns the native init code, 0 on success, or MFS100_E_INVALID_KEY when the stored key
        /// is not Base64, and rethrows unexpected exceptions; on success it rebuilds every buffer
        /// that depends on the frame size.
        /// </summary>
        private int InitDevice()
        {
            // Cleared first, so that a failed init leaves GetDeviceInfo returning null and
            // GetCertification returning an empty string.
            deviceInfo = null;
            int ret = MFS100Exception.MFS100_E_UNHANDLEDEXCEPTION;
            // Fixed 10-byte buffers receive serial, make and model from the native calls; the
            // finally block frees them on every exit path, including the invalid-key return.
            IntPtr sno = Marshal.AllocHGlobal(10);
            IntPtr mk = Marshal.AllocHGlobal(10);
            IntPtr mo = Marshal.AllocHGlobal(10);

            try
            {
                try
                {
                    // Buffers from a previous Init are freed before reallocation, because a
                    // re-init triggered by attach may report a different size.
                    if (FinalFrame != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(FinalFrame);
                        FinalFrame = IntPtr.Zero;
                    }
                    if (BitmapImageData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(BitmapImageData);
                        BitmapImageData = IntPtr.Zero;
                    }
                }
                catch { }
                finally { GC.Collect(); }

                // A stored key selects the keyed native init; without one the keyless overload is
                // used.
                if (UnLockKey != null && UnLockKey.Length > 0)
                {
                    byte[] key = null;
                    try
                    {
                        key = Convert.FromBase64String(UnLockKey);
                    }
                    catch
                    {
                        // Returning from inside the try still runs the finally block, so the three
                        // info buffers are released.
                        return MFS100Exception.MFS100_E_INVALID_KEY;
                    }

                    // The decoded key is copied into unmanaged memory only for the duration of the
                    // native call and freed right after it.
                    IntPtr keyptr = Marshal.AllocHGlobal(key.Length);
                    Marshal.Copy(key, 0, keyptr, key.Length);
                    ret = NativeMethods.MFS100Init(sno, keyptr);
                    Marshal.FreeHGlobal(keyptr);
                }
                else
                {
                    ret = NativeMethods.MFS100Init(sno);
                }

                WriteLog("MFS100.Init: ret " + ret);

                // All device-dependent state is set up only on success; any non-zero code returns
                // with deviceInfo null and both frame buffers left at zero.
                if (ret == 0)
                {
                    deviceInfo = new DeviceInfo();
                    NativeMethods.MFS100GetInfo(mk, mo);
                    // Reads exactly 10 ANSI characters and keeps only the digits, so a buffer
                    // holding "12 34AB56" followed by nulls yields "123456".
                    deviceInfo._SerialNo = System.Text.RegularExpressions.Regex.Replace(Marshal.PtrToStringAnsi(sno, 10).Trim(), "[^0-9]+", string.Empty);
                    // Make and model are read up to their first null terminator, unlike the
                    // serial, which is read with a fixed length.
                    deviceInfo._Make = Marshal.PtrToStringAnsi(mk).Trim();
                    deviceInfo._Model = Marshal.PtrToStringAnsi(mo).Trim();
                    deviceInfo._Width = NativeMethods.MFS100GetWidth();
                    deviceInfo._Height = NativeMethods.MFS100GetHeight();

                    _Width = deviceInfo.Width;
                    _Height = deviceInfo.Height;
                    // One byte per pixel, so, for example, a 300 by 400 frame gives a _rawSize of
                    // 120000 bytes.
                    _rawSize = (_Height * _Width);

                    //managed code
                    rawdata = new byte[_rawSize];

                    // The previous bitmap is disposed before it is replaced, because its size may
                    // no longer match.
                    if (bitmap != null)
                    {
                        bitmap.Dispose();
                    }
                    bitmap = new Bitmap(_Width, _Height, PixelFormat.Format8bppIndexed);
                    // Both unmanaged buffers are sized from _rawSize and stay allocated until the
                    // next Init, Uninit or Dispose.
                    FinalFrame = Marshal.AllocHGlobal(_rawSize);
                    BitmapImageData = Marshal.AllocHGlobal(_rawSize + 1078);

                    //Making Grayscale Palette
                    Bitmap m_Bmp = new Bitmap(_Width, _Height, PixelFormat.Format8bppIndexed);
                    // ColorPalette has no public constructor, so a throwaway 8bpp bitmap supplies
                    // a palette object of the right size to edit.
                    pal = m_Bmp.Palette;
                    m_Bmp.Dispose();

                    // Runs once for each palette entry; the same loop also zeroes only the first
                    // pal.Entries.Length bytes of FinalFrame, not the whole frame.
                    for (int i = 0; i < pal.Entries.Length; i++)
                    {
                        if (i < _rawSize)
                        {
                            Marshal.WriteByte(FinalFrame, i, 0);
                        }
                        // Entry i becomes opaque grey (i,i,i), so a byte value of 0 shows as black
                        // and 255 as white.
                        pal.Entries[i] = Color.FromArgb(255, i, i, i);
                    }
                }
            }
            catch (Exception ex)
            {
                ret = MFS100Exception.MFS100_E_UNHANDLEDEXCEPTION;
                WriteLog("MFS100.Init: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                try
                {
                    if (sno != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(sno);
                        sno = IntPtr.Zero;
                    }
                    if (mk != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(mk);
                        mk = IntPtr.Zero;
                    }
                    if (mo != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(mo);
                        mo = IntPtr.Zero;
                    }
                }
                catch { }
                // Runs after the native buffers have been freed, whether init succeeded, failed or
                // threw.
                GC.Collect();
            }

            return ret;
        }

        /// <summary>
        /// Returns the object filled by the last successful Init, or null after a failed Init or an
        /// Uninit.
        /// </summary>
        public DeviceInfo GetDeviceInfo()
        {
            return deviceInfo;
        }

        /// <summary>
        /// Managed cleanup comes first; its inner catch only logs, so the native uninit call is
        /// still reached and its code returned.
        /// </summary>
        public int Uninit()
        {
            try
            {
                try
                {
                    // Clearing the sizes makes _rawSize zero, so a later capture without a new
                    // Init has no frame size to work with.
                    fingerData = null;
                    deviceInfo = null;

                    rawdata = null;
                    _rawSize = 0;
                    _Width = 0;
                    _Height = 0;

                    bitmap.Dispose();

                    pal = null;

                    if (FinalFrame != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(FinalFrame);
                        FinalFrame = IntPtr.Zero;
                    }
                    if (BitmapImageData != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(BitmapImageData);
                        BitmapImageData = IntPtr.Zero;
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("MFS100.Uninit: " + ex.ToString());
                }
                finally { GC.Collect(); }

                // Its return code is passed back unchanged; only an exception from the native call
                // is rethrown.
                return NativeMethods.MFS100Uninit();
            }
            catch (Exception ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Starts a non-blocking capture; results arrive later through OnCaptureCompleted and, when
        /// ShowPreview is true, through OnPreview; returns the native start code.
        /// </summary>
        public int StartCapture(int Quality = 60, int TimeOut = 10000, bool ShowPreview = false)
        {
            int ret = MFS100Exception.MFS100_E_UNHANDLEDEXCEPTION;

            try
            {
                // These fields are read by the worker thread, so they must be set before it
                // starts.
                _Quality = Quality;
                _TimeOut = TimeOut;
                _ShowPreview = ShowPreview;

                // The stopwatch is reset on every call, so the timeout counts from this start, not
                // from an earlier capture.
                watch.Stop();
                watch.Reset();

                // When the native start fails, no worker is created and the non-zero code is
                // returned, so no completion event follows.
                ret = NativeMethods.MFS100StartXcan();
                if (ret == 0)
                {
                    // With TimeOut of zero or less the watch never starts, and the timeout check
                    // in ImageCallback can never fire.
                    if (_TimeOut > 0)
                    {
                        watch.Start();
                    }

                    stop = false;
                    // Clears any signal left by an earlier worker, so StopCapture waits for this
                    // worker's exit.
                    myevent.Reset();

                    myWorker = new Thread(ImageCallback);
                    // A background thread does not keep the process alive if the application exits
                    // mid-capture.
                    myWorker.IsBackground = true;
                    myWorker.Start();
                }
            }
            catch (Exception ex)
            {
                ret = MFS100Exception.MFS100_E_UNHANDLEDEXCEPTION;
                WriteLog("MFS100.StartCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally { GC.Collect(); }

            return ret;
        }

        /// <summary>
        /// Stops the running worker, waits for it to finish, stops the native scan and raises
        /// OnCaptureCompleted with MFS100_E_CAPTURING_STOPPED.
        /// </summary>
        public int StopCapture()
        {
            try
            {
                // isrunning turns true only once the worker thread is running its body, so when no
                // worker is active the call returns MFS100_E_ALREADY_START_STOP without raising an
                // event.
                if (isrunning)
                {
                    stop = true;
                    // Blocks until the worker's finally block calls Set, which happens once the
                    // loop sees stop at the top of its next pass.
                    myevent.WaitOne();
                    NativeMethods.MFS100StopXcan();
                    OnCaptureCompleted(false, MFS100Exception.MFS100_E_CAPTURING_STOPPED, MFS100Exception.GetErrorString(MFS100Exception.MFS100_E_CAPTURING_STOPPED), null);
                }
                else
                {
                    return MFS100Exception.MFS100_E_ALREADY_START_STOP;
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.StartCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }

            return 0;
        }

        /// <summary>
        /// Synchronous capture: the native call blocks until it finishes or times out, calling
        /// MFS100AutoCaptureCallback for previews; it returns the native code and fills
        /// fingerprintData only on success.
        /// </summary>
        public int AutoCapture(ref FingerData fingerprintData
            , int TimeOut
            , bool ShowPreview
            , bool IsDetectFinger
            )
        {
            // Fresh object used by the preview callback during this call; the result is a separate
            // FingerData.
            fingerData = new FingerData();
            // Cleared first, so that any failure leaves the caller's reference null.
            fingerprintData = null;

            int ret = MFS100Exception.MFS100_E_UNHANDLEDEXCEPTION;

            // Stored so that MFS100AutoCaptureCallback can check _ShowPreview; the quality
            // threshold is left untouched here.
            _TimeOut = TimeOut;
            _ShowPreview = ShowPreview;

            int isoTemplateLength = 0;
            int ansiTemplateLength = 0;
            int isoImageLength = 0;
            int wsqImageLength = 0;
            int quality = 0;
            int nfiq = 0;
            
            // Fixed 1566-byte template buffers and an ISO image buffer of _rawSize + 48 bytes; all
            // three are freed in the finally block.
            ptrIsoTemplate = Marshal.AllocHGlobal(1566);
            ptrAnsiTemplate = Marshal.AllocHGlobal(1566);
            ptrIsoImage = Marshal.AllocHGlobal(_rawSize + 48);

            try
            {
                // Needs FinalFrame and BitmapImageData from a successful Init; the native call
                // writes the frame, both templates and their lengths, quality and NFIQ in one
                // step.
                ret = NativeMethods.MFS100AutoCapture(MFS100AutoCaptureCallback, TimeOut, FinalFrame, BitmapImageData, ptrIsoTemplate, ref isoTemplateLength, ptrAnsiTemplate, ref ansiTemplateLength, ref quality, ref nfiq, IsDetectFinger);

                if (ret == 0)
                {
                    fingerprintData = new FingerData();
                    fingerprintData._Quality = quality;
                    fingerprintData._Nfiq = nfiq;
                    
                    fingerprintData._RawData = new byte[_rawSize];
                    // The captured frame is copied out of FinalFrame, which the next capture will
                    // overwrite.
                    Marshal.Copy(FinalFrame, fingerprintData._RawData, 0, _rawSize);

                    // The raw bytes are written into the shared bitmap's pixel memory and then
                    // cloned, so the returned image does not change when the shared bitmap is
                    // reused.
                    BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, _Width, _Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
                    Marshal.Copy(fingerprintData._RawData, 0, bmpData.Scan0, _rawSize);
                    bitmap.UnlockBits(bmpData);
                    bitmap.Palette = pal;
                    // SetResolution sets the image's DPI, and the inch sizes below are computed
                    // from these resolution values.
                    bitmap.SetResolution(500, 500);
                    fingerprintData._FingerImage = (Bitmap)bitmap.Clone();

                    fingerprintData._Bpp = info.getBpp(fingerprintData.FingerImage.PixelFormat);
                    fingerprintData._GrayScale = info.getGrayScale(fingerprintData._Bpp);

                    fingerprintData._InWidth = info.getIntch(fingerprintData.FingerImage.Width, fingerprintData.FingerImage.HorizontalResolution);
                    fingerprintData._InHeight = info.getIntch(fingerprintData.FingerImage.Height, fingerprintData.FingerImage.VerticalResolution);
                    fingerprintData._InArea = info.getArea(fingerprintData._InWidth, fingerprintData._InHeight);

                    fingerprintData._Resolution = info.getResolution(fingerprintData._FingerImage);

                    // Templates are sized to the lengths the native call reported, so no unused
                    // buffer tail is copied.
                    fingerprintData._ISOTemplate = new byte[isoTemplateLength];
                    Marshal.Copy(ptrIsoTemplate, fingerprintData._ISOTemplate, 0, isoTemplateLength);

                    fingerprintData._ANSITemplate = new byte[ansiTemplateLength];
                    Marshal.Copy(ptrAnsiTemplate, fingerprintData._ANSITemplate, 0, ansiTemplateLength);

                    // A failed ISO image extraction does not change the return code; _ISOImage is
                    // just left unset.
                    int result = NativeMethods.MFS100ExtractISOImage(FinalFrame, ptrIsoImage, ref isoImageLength, 0);
                    if (result == 0)
                    {
                        fingerprintData._ISOImage = new byte[isoImageLength];
                        Marshal.Copy(ptrIsoImage, fingerprintData._ISOImage, 0, isoImageLength);
                    }

                    // The native call supplies the WSQ pointer through ref, so no buffer is
                    // allocated for it here.
                    result = NativeMethods.MFS100ExtractWSQImage(FinalFrame, ref ptrWsqImage, ref wsqImageLength, 1f);
                    if (result == 0)
                    {
                        fingerprintData._WSQImage = new byte[wsqImageLength];
                        Marshal.Copy(ptrWsqImage, fingerprintData._WSQImage, 0, wsqImageLength);
                        // On success the WSQ fields are set, with the compression ratio stored as
                        // the constant 10; if the call fails, ret stays 0 and the WSQ fields are
                        // left unset.
                        fingerprintData._WSQCompressRatio = 10d;

                        fingerprintData._WSQInfo = info.GetWSQEncodingInfo();
                    }
                }
            }
            catch (Exception ex)
            {
                ret = MFS100Exception.MFS100_E_UNHANDLEDEXCEPTION;
                WriteLog("MFS100.AutoCapture: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                try
                {
                    // Runs on every exit; each pointer is freed only if set and then reset to
                    // zero, so a later cleanup cannot free it again.
                    if (ptrIsoTemplate != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrIsoTemplate);
                        ptrIsoTemplate = IntPtr.Zero;
                    }
                    if (ptrAnsiTemplate != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrAnsiTemplate);
                        ptrAnsiTemplate = IntPtr.Zero;
                    }
                    if (ptrIsoImage != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrIsoImage);
                        ptrIsoImage = IntPtr.Zero;
                    }
                    // The WSQ pointer is only reset here, not passed to FreeHGlobal, because this
                    // class did not allocate it.
                    if (ptrWsqImage != IntPtr.Zero)
                    {
                        ptrWsqImage = IntPtr.Zero;
                    }
                }
                catch { }
                GC.Collect();
            }

            return ret;
        }

        /// <summary>
        /// Copies both ISO templates to unmanaged memory and returns the native match code, with
        /// the score written through the ref argument.
        /// </summary>
        public int MatchISO(byte[] probeISO, byte[] galleryISO, ref int score)
        {
            // Zeroed first, so that an early return or failure leaves a score of 0.
            score = 0;

            // An empty or null template returns MFS100_E_NULL_TEMPLATE without calling the native
            // library.
            if (probeISO is null || probeISO.Length <= 0
                || galleryISO is null || galleryISO.Length <= 0)
            {
                return MFS100Exception.MFS100_E_NULL_TEMPLATE;
            }

            IntPtr probe = Marshal.AllocHGlobal(probeISO.Length);
            IntPtr gallery = Marshal.AllocHGlobal(galleryISO.Length);

            try
            {
                Marshal.Copy(probeISO, 0, probe, probeISO.Length);
                Marshal.Copy(galleryISO, 0, gallery, galleryISO.Length);

                // Returning inside the try still runs the finally block, so both copies are freed
                // after the native call ends; 180 is passed as a fixed argument.
                return NativeMethods.MFS100MatchISO(probe, gallery, 180, ref score);
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.MatchISO: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                try
                {
                    if (probe != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(probe);
                        probe = IntPtr.Zero;
                    }
                    if (gallery != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(gallery);
                        gallery = IntPtr.Zero;
                    }
                }
                catch { }
                GC.Collect();
            }
        }

        /// <summary>
        /// Same flow as MatchISO for ANSI templates: empty input returns MFS100_E_NULL_TEMPLATE,
        /// and both unmanaged copies are freed in finally.
        /// </summary>
        public int MatchANSI(byte[] probeANSI, byte[] galleryANSI, ref int score)
        {
            score = 0;

            if (probeANSI is null || probeANSI.Length <= 0
                || galleryANSI is null || galleryANSI.Length <= 0)
            {
                return MFS100Exception.MFS100_E_NULL_TEMPLATE;
            }

            IntPtr probe = Marshal.AllocHGlobal(probeANSI.Length);
            IntPtr gallery = Marshal.AllocHGlobal(galleryANSI.Length);

            try
            {
                Marshal.Copy(probeANSI, 0, probe, probeANSI.Length);
                Marshal.Copy(galleryANSI, 0, gallery, galleryANSI.Length);

                // Uses the same fixed 180 argument as the ISO match.
                return NativeMethods.MFS100MatchANSI(probe, gallery, 180, ref score);
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.MatchANSI: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally
            {
                try
                {
                    if (probe != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(probe);
                        probe = IntPtr.Zero;
                    }
                    if (gallery != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(gallery);
                        gallery = IntPtr.Zero;
                    }
                }
                catch { }
                GC.Collect();
            }
        }

        /// <summary>
        /// Returns true whenever the native call does not throw; the native return value is not
        /// examined.
        /// </summary>
        public bool RotateImage(int Direction)
        {
            try
            {
                NativeMethods.MFS100RotateImage(Direction);
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.RotateImage: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Encodes any Image as a complete BMP file in memory and returns its bytes.
        /// </summary>
        public byte[] BitmapToBytes(Image image)
        {
            try
            {
                byte[] img = new byte[0];

                using (MemoryStream ms = new MemoryStream())
                {
                    image.Save(ms, ImageFormat.Bmp);
                    ms.Close();
                    // MemoryStream.ToArray still returns the written bytes after Close, so the
                    // order of these two lines is harmless.
                    img = ms.ToArray();
                }

                return img;
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.BitmapToBytes: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally { GC.Collect(); }
        }

        /// <summary>
        /// Turns a raw one-byte-per-pixel frame into BMP file bytes using the dimensions and
        /// palette from the last successful Init.
        /// </summary>
        public byte[] RawToBitmapBytes(byte[] RawData)
        {
            try
            {
                // Relies on deviceInfo from a successful Init; after Uninit or a failed Init it is
                // null, and the exception is rethrown.
                Bitmap b = new Bitmap(deviceInfo._Width, deviceInfo._Height, PixelFormat.Format8bppIndexed);

                BitmapData bmpData = b.LockBits(new Rectangle(0, 0, deviceInfo._Width, deviceInfo._Height), ImageLockMode.ReadWrite, b.PixelFormat);
                // RawData must hold at least width times height bytes, or Marshal.Copy throws.
                Marshal.Copy(RawData, 0, bmpData.Scan0, deviceInfo._Width * deviceInfo._Height);
                b.UnlockBits(bmpData);
                // Without the grey palette, the default indexed palette would not map byte values
                // to grey levels.
                b.Palette = pal;
                b.SetResolution(500, 500);

                byte[] img = BitmapToBytes(b);

                b.Dispose();

                return img;
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.RawToBitmapBytes: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally { GC.Collect(); }
        }

        /// <summary>
        /// Decodes image file bytes into a Bitmap and sets its resolution to 500 DPI.
        /// </summary>
        public Bitmap BytesToBitmap(byte[] bitmapBytes)
        {
            try
            {
                // The stream is left open on purpose: a Bitmap created from a stream needs that
                // stream for its whole lifetime.
                MemoryStream ms = new MemoryStream(bitmapBytes);
                Bitmap image = new Bitmap(ms);
                image.SetResolution(500, 500);
                return image;
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.BytesToBitmap: " + ex.ToString());
                throw new Exception(ex.ToString());
            }
            finally { GC.Collect(); }
        }

        public string GetErrorMsg(int errorCode)
        {
            return MFS100Exception.GetErrorString(errorCode);
        }

        /// <summary>
        /// Returns an empty string unless a successful Init has filled a non-empty serial number.
        /// </summary>
        public string GetCertification()
        {
            if (!(deviceInfo is null) && !(deviceInfo.SerialNo is null) && deviceInfo.SerialNo.Length > 0)
            {
                return info.getCertification();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Timer callback on a thread-pool thread; it raises the attached handlers if the device is
        /// connected, but unlike the WMI path it does not call Init first.
        /// </summary>
        private void CheckDevice(object state)
        {
            try
            {
                if (IsConnected())
                {
                    // event fire logic
                    m_onMFS100AttachedHandler();
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.CheckDevice:" + ex.ToString());
            }
        }

        #endregion ------------------- Functions -----------------------

        #region ------------------- Private Functions -------------------

        /// <summary>
        /// Called by the native AutoCapture with a pointer to the current frame; exceptions are
        /// logged and kept here so they do not reach the native caller.
        /// </summary>
        private void MFS100AutoCaptureCallback(IntPtr RawImage)
        {
            try
            {
                if (_ShowPreview)
                {
                    // This Bitmap wraps the native memory directly, with stride equal to width
                    // since each pixel is one byte.
                    Bitmap previewImage = new Bitmap(deviceInfo.Width, deviceInfo.Height, deviceInfo.Width, PixelFormat.Format8bppIndexed, RawImage);
                    previewImage.Palette = pal;
                    previewImage.SetResolution(500, 500);

                    // The pixels are copied into a new Bitmap before the wrapper is disposed,
                    // because the wrapper does not own the memory it points at.
                    fingerData._FingerImage = new Bitmap(previewImage);
                    previewImage.Dispose();

                    int NFIQ = 0;
                    int contrast = 0;
                    int quality = 0;
                    // Only quality is passed to the preview; the contrast and NFIQ outputs are
                    // ignored here.
                    NativeMethods.MFS100GetQuality(RawImage, ref quality, ref contrast, ref NFIQ);
                    fingerData._Quality = quality;

                    OnPreview(fingerData);
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.MFS100AutoCaptureCallback: " + ex.ToString());
            }
        }

        /// <summary>
        /// Worker loop started by StartCapture: it polls frames until a timeout, a native error, an
        /// accepted frame or a StopCapture request ends it, and raises OnCaptureCompleted for every
        /// ending except a StopCapture request, which StopCapture reports itself.
        /// </summary>
        private void ImageCallback()
        {
            int ret = MFS100Exception.MFS100_E_UNHANDLEDEXCEPTION;
            // lockTaken follows whether this pass entered the monitor, and bLock guards the body;
            // bLock is reset only at the end of a full pass.
            bool lockTaken = false;
            bool bLock = false;
            int quality = 0, NFIQ = 0, contrast = 0;

            // New result object for each capture, so data from earlier captures is never mixed in.
            fingerData = new FingerData();

            try
            {
                // Set inside the worker, so it is only true once this thread is actually running.
                isrunning = true;

                // stop is checked before each pass, so a StopCapture request takes effect after
                // the frame currently being processed.
                while (!stop)
                {
                    lockTaken = false;
                    try
                    {
                        // Holds this instance's monitor for the whole pass, including any event
                        // invocations made during it.
                        Monitor.Enter(this, ref lockTaken);
                        if (!bLock)
                        {
                            bLock = true;

                            // Checked before each frame; with _TimeOut 10000, a pass that starts
                            // at 10001 ms elapsed ends with MFS100_E_TIMEOUT instead of reading
                            // another frame.
                            if (_TimeOut > 0 && watch.ElapsedMilliseconds >= _TimeOut)
                            {
                                stop = true;

                                ret = MFS100Exception.MFS100_E_TIMEOUT;
                                NativeMethods.MFS100StopXcan();
                                OnCaptureCompleted.Invoke(false, ret, MFS100Exception.GetErrorString(ret), null);

                                break;
                            }

                            // Grabs the next frame into the shared FinalFrame buffer.
                            ret = NativeMethods.MFS100GetFrame(FinalFrame);

                            // A native frame error stops scanning and reports the code; return
                            // still runs the outer finally block.
                            if (ret != 0)
                            {
                                stop = true;

                                NativeMethods.MFS100StopXcan();
                                OnCaptureCompleted.Invoke(false, ret, MFS100Exception.GetErrorString(ret), null);
                                return;
                            }
                            else
                            {
                                quality = 0;
                                NFIQ = 0;
                                contrast = 0;

                                // Computes quality, contrast and NFIQ for the frame just read; an
                                // error here ends the capture the same way a frame error does.
                                ret = NativeMethods.MFS100GetQuality(FinalFrame, ref quality, ref contrast, ref NFIQ);
                                
                                if (ret != 0)
                                {
                                    stop = true;

                                    NativeMethods.MFS100StopXcan();
                                    OnCaptureCompleted.Invoke(false, ret, MFS100Exception.GetErrorString(ret), null);
                                    return;
                                }
                                else
                                {
                                    // Accepts a frame only if both limits pass: with _Quality 60,
                                    // a frame of quality 72 and contrast 180 is accepted, while
                                    // the same frame with contrast 250 keeps the loop polling.
                                    if (quality >= _Quality
                                        && contrast < 240
                                        )
                                    {
                                        // Set before extraction, so the loop ends even if a later
                                        // step fails and breaks out.
                                        stop = true;

                                        ret = NativeMethods.MFS100StopXcan();

                                        //managed code
                                        Marshal.Copy(FinalFrame, rawdata, 0, _rawSize);

                                        // The frame is copied into the shared bitmap and then
                                        // cloned, so the result is independent of later frames.
                                        BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, _Width, _Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
                                        Marshal.Copy(rawdata, 0, bmpData.Scan0, _rawSize);
                                        bitmap.UnlockBits(bmpData);
                                        bitmap.Palette = pal;
                                        bitmap.SetResolution(500, 500);

                                        fingerData._FingerImage = (Bitmap)bitmap.Clone();
                                        fingerData._Quality = quality;
                                        fingerData._Nfiq = NFIQ;
                                        // Second copy straight from FinalFrame, kept as the raw
                                        // result bytes.
                                        fingerData._RawData = new byte[_rawSize];
                                        Marshal.Copy(FinalFrame, fingerData._RawData, 0, _rawSize);

                                        int iLength = 0;

                                        // Each extraction has its own buffer field so the finally
                                        // block can release it; iLength is reused, and each native
                                        // call overwrites it with its own output length.
                                        ptrIsoTemplate = Marshal.AllocHGlobal(1000);
                                        ret = NativeMethods.MFS100ExtractISOTemplate(FinalFrame, ptrIsoTemplate, ref iLength);
                                        if (ret == 0)
                                        {
                                            fingerData._ISOTemplate = new byte[iLength];
                                            Marshal.Copy(ptrIsoTemplate, fingerData._ISOTemplate, 0, iLength);
                                        }
                                        else
                                        {
                                            // Any extraction failure reports the native code with
                                            // no data and ends the loop; buffers allocated so far
                                            // are freed in finally.
                                            OnCaptureCompleted.Invoke(false, ret, MFS100Exception.GetErrorString(ret), null);
                                            break;
                                        }

                                        ptrAnsiTemplate = Marshal.AllocHGlobal(1000);
                                        ret = NativeMethods.MFS100ExtractANSITemplate(FinalFrame, ptrAnsiTemplate, ref iLength);
                                        if (ret == 0)
                                        {
                                            fingerData._ANSITemplate = new byte[iLength];
                                            Marshal.Copy(ptrAnsiTemplate, fingerData._ANSITemplate, 0, iLength);
                                        }
                                        else
                                        {
                                            OnCaptureCompleted.Invoke(false, ret, MFS100Exception.GetErrorString(ret), null);
                                            break;
                                        }

                                        // The ISO image buffer is sized like the one in
                                        // AutoCapture, at _rawSize + 48 bytes.
                                        ptrIsoImage = Marshal.AllocHGlobal(_rawSize + 48);
                                        ret = NativeMethods.MFS100ExtractISOImage(FinalFrame, ptrIsoImage, ref iLength, 0);
                                        if (ret == 0)
                                        {
                                            fingerData._ISOImage = new byte[iLength];
                                            Marshal.Copy(ptrIsoImage, fingerData._ISOImage, 0, iLength);
                                        }
                                        else
                                        {
                                            OnCaptureCompleted.Invoke(false, ret, MFS100Exception.GetErrorString(ret), null);
                                            break;
                                        }

                                        // The native call supplies the WSQ buffer through ref, so
                                        // nothing is allocated here for it.
                                        ret = NativeMethods.MFS100ExtractWSQImage(FinalFrame, ref ptrWsqImage, ref iLength, 1f);
                                        if (ret == 0)
                                        {
                                            fingerData._WSQImage = new byte[iLength];
                                            Marshal.Copy(ptrWsqImage, fingerData._WSQImage, 0, iLength);
                                        }
                                        else
                                        {
                                            OnCaptureCompleted.Invoke(false, ret, MFS100Exception.GetErrorString(ret), null);
                                            break;
                                        }

                                        // The descriptive fields come from the cloned image, whose
                                        // resolution was set to 500 DPI just above.
                                        fingerData._Bpp = info.getBpp(fingerData.FingerImage.PixelFormat);
                                        fingerData._GrayScale = info.getGrayScale(fingerData._Bpp);
                                        
                                        fingerData._InWidth = info.getIntch(fingerData.FingerImage.Width, fingerData.FingerImage.HorizontalResolution);
                                        fingerData._InHeight = info.getIntch(fingerData.FingerImage.Height, fingerData.FingerImage.VerticalResolution);
                                        fingerData._InArea = info.getArea(fingerData._InWidth, fingerData._InHeight);
                                        
                                        fingerData._Resolution = info.getResolution(fingerData._FingerImage);
                                        
                                        fingerData._WSQCompressRatio = 10d;
                                        fingerData._WSQInfo = info.GetWSQEncodingInfo();
                                        
                                        // ret here is the 0 left by the WSQ step, so success is
                                        // reported with code 0 and the completed data.
                                        OnCaptureCompleted.Invoke(true, ret, MFS100Exception.GetErrorString(ret), fingerData);
                                        break;
                                    }
                                    else
                                    {
                                        // Frames below the threshold are sent as previews only
                                        // when ShowPreview was requested, otherwise they are
                                        // dropped.
                                        if (_ShowPreview)
                                        {
                                            try
                                            {
                                                //managed code
                                                Marshal.Copy(FinalFrame, rawdata, 0, _rawSize);

                                                BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, _Width, _Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
                                                Marshal.Copy(rawdata, 0, bmpData.Scan0, _rawSize);
                                                bitmap.UnlockBits(bmpData);
                                                bitmap.Palette = pal;
                                                bitmap.SetResolution(500, 500);

                                                // The preview receives the shared bitmap itself, not
                                                // a clone, so its pixels are overwritten by the next
                                                // frame.
                                                fingerData._FingerImage = bitmap;

                                                fingerData._Quality = quality;
                                                fingerData._RawData = new byte[_rawSize];
                                                Marshal.Copy(FinalFrame, fingerData._RawData, 0, _rawSize);

                                                // Exceptions thrown by preview subscribers are
                                                // swallowed by the empty catch, so polling carries
                                                // on.
                                                OnPreview.Invoke(fingerData);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                            }

                            // Reached only after a full pass; breaks and returns leave the loop
                            // without resetting it.
                            bLock = false;
                        }
                    }
                    finally
                    {
                        // The monitor is released only when it was actually entered, which also
                        // covers break and return.
                        if (lockTaken) Monitor.Exit(this);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.ImageCallback: " + ex.ToString());
            }
            finally
            {
                try
                {
                    // A later StartCapture may already have replaced myWorker, so only the current
                    // worker resets the shared stopwatch.
                    if (myWorker == Thread.CurrentThread)
                    {
                        watch.Stop();
                        watch.Reset();
                    }
                }
                catch { }

                try
                {
                    // Frees whichever extraction buffers were allocated before the loop ended, and
                    // resets each pointer to zero.
                    if (ptrIsoTemplate != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrIsoTemplate);
                        ptrIsoTemplate = IntPtr.Zero;
                    }
                    if (ptrAnsiTemplate != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrAnsiTemplate);
                        ptrAnsiTemplate = IntPtr.Zero;
                    }
                    if (ptrIsoImage != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(ptrIsoImage);
                        ptrIsoImage = IntPtr.Zero;
                    }
                    if (ptrWsqImage != IntPtr.Zero)
                    {
                        ptrWsqImage = IntPtr.Zero;
                    }
                }
                catch { }

                // Only the current worker clears isrunning and signals myevent, so an older worker
                // finishing late cannot release a StopCapture meant for a newer one.
                if (myWorker == Thread.CurrentThread)
                {
                    isrunning = false;

                    myevent.Set();
                }

                GC.Collect();
            }
        }

        /// <summary>
        /// Swallows every failure, so logging can never throw into the caller or into a catch
        /// block.
        /// </summary>
        private void WriteLog(string log)
        {
            try
            {
                try
                {
                    // Writes into a MFS100Log folder in the user's temp directory, creating it on
                    // first use.
                    string lPath = Path.GetTempPath() + "MFS100Log";
                    // One file for each clock hour, named from the year, month, day and hour.
                    string fileName = "\\" + DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                    if (!Directory.Exists(lPath))
                    {
                        Directory.CreateDirectory(lPath);
                    }

                    // Each entry starts on a new line with a millisecond timestamp and a tab
                    // before the message.
                    File.AppendAllText(lPath + fileName, Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + log);
                }
                catch { }
            }
            finally { GC.Collect(); }
        }

        /// <summary>
        /// Writes the native library matching the process bitness from the GALVEVIK.NativeResources
        /// resources into the application directory, overwriting any existing copy.
        /// </summary>
        private void ExtractNativeLibs()
        {
            System.Reflection.Assembly assembly = null;
            ResourceManager rm = null;

            try
            {
                string AppDirPath = this.GetApplicationDirPath();
                string dllName = "";
                string dllName2 = "";

                // If GetApplicationDirPath returns an empty string, these become bare file names,
                // resolved against the current working directory.
                string dllPath = AppDirPath + "MFS100Dll.dll";
                string dllPath2 = AppDirPath + "iengine_ansi_iso.dll";

                assembly = System.Reflection.Assembly.GetCallingAssembly();
                rm = new ResourceManager("GALVEVIK.NativeResources", assembly);

                // An 8-byte pointer means a 64-bit process, which needs the 64-bit resource
                // variants.
                if (IntPtr.Size == 8)
                {
                    dllName = "MFS100Dll64";
                    dllName2 = "iengine_ansi_iso64";
                }
                else
                {
                    dllName = "MFS100Dll";
                    dllName2 = "iengine_ansi_iso";
                }

                byte[] dllbytes;

                try
                {
                    // Each library has its own try, so a failure with the first does not stop the
                    // second from being written.
                    dllbytes = (byte[])rm.GetObject(dllName);
                    File.WriteAllBytes(dllPath, dllbytes);
                }
                catch (Exception ex)
                {
                    WriteLog("MFS100.ExtractNativeLibs: " + ex.ToString());
                }

                try
                {
                    dllbytes = (byte[])rm.GetObject(dllName2);
                    File.WriteAllBytes(dllPath2, dllbytes);
                }
                catch (Exception ex)
                {
                    WriteLog("MFS100.ExtractNativeLibs: " + ex.ToString());
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.ExtractNativeLibs: " + ex.ToString());
            }
            finally
            {
                rm = null;
                assembly = null;
            }
        }

        /// <summary>
        /// Returns a directory path ending in a slash, or an empty string if neither lookup works.
        /// </summary>
        private string GetApplicationDirPath()
        {
            string dirPath = "";
            try
            {
                // Outside ASP.NET there is no current HttpContext, so this throws and the empty
                // catch moves on to the desktop fallback.
                dirPath = HttpContext.Current.Server.MapPath("~/bin");
            }
            catch { }

            try
            {
                if (dirPath.Trim().Length == 0)
                {
                    // Used only when the web lookup gave nothing, which is the case for desktop
                    // applications.
                    dirPath = Application.StartupPath;
                }
            }
            catch { }

            if (dirPath.Trim().Length > 0)
            {
                // Adds a forward slash when it is missing; Windows file APIs accept it next to
                // backslashes, so "C:\\App" becomes "C:\\App/".
                if (!dirPath.EndsWith(@"/"))
                {
                    dirPath += @"/";
                }
            }
            return dirPath;
        }

        /// <summary>
        /// Frees the two frame buffers kept between Init calls, resets every buffer field to zero,
        /// and then detaches and stops both WMI watchers.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Marshal.FreeHGlobal(FinalFrame);
                FinalFrame = IntPtr.Zero;
                Marshal.FreeHGlobal(BitmapImageData);
                BitmapImageData = IntPtr.Zero;
                ptrIsoTemplate = IntPtr.Zero;
                ptrAnsiTemplate = IntPtr.Zero;
                ptrIsoImage = IntPtr.Zero;
                ptrWsqImage = IntPtr.Zero;
            }
            catch (Exception ex)
            {
            }

            // Each watcher is shut down in its own method with separate try blocks, so a failure
            // with one does not stop cleanup of the other.
            DisposeMediaDisconnectWatcher();
            DisposeMediaConnectWatcher();
        }

        /// <summary>
        /// Unsubscribes the detach handler, then stops and disposes the watcher; each step only
        /// logs its failure.
        /// </summary>
        private void DisposeMediaDisconnectWatcher()
        {
            try
            {
                // A new delegate instance can remove the original subscription because delegates
                // compare equal when their target and method match.
                if (m_MediaDisconnectWatcher != null)
                    m_MediaDisconnectWatcher.EventArrived -= new EventArrivedEventHandler(m_MediaDisconnectWatcher_EventDeviceRemoved);
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.DisposeMediaDisconnectWatcher.m_MediaConnectWatcher.EventDeviceRemoved.ex: " + ex.ToString());
            }

            try
            {
                if (m_MediaDisconnectWatcher != null)
                {
                    // Stop comes before Dispose, so no further removal events are delivered.
                    m_MediaDisconnectWatcher.Stop();
                    m_MediaDisconnectWatcher.Dispose();
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.DisposeMediaDisconnectWatcher.m_MediaDisconnectWatcher.Stop.ex: " + ex.ToString());
            }
        }

        /// <summary>
        /// Same two-step shutdown for the attach watcher, so no Init call can be triggered after
        /// disposal.
        /// </summary>
        private void DisposeMediaConnectWatcher()
        {
            try
            {
                if (m_MediaConnectWatcher != null)
                    m_MediaConnectWatcher.EventArrived -= new EventArrivedEventHandler(m_MediaConnectWatcher_EventDeviceAttached);
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.DisposeMediaConnectWatcher.m_MediaConnectWatcher.EventDeviceAttached.ex: " + ex.ToString());
            }

            try
            {
                if (m_MediaConnectWatcher != null)
                {
                    m_MediaConnectWatcher.Stop();
                    m_MediaConnectWatcher.Dispose();
                }
            }
            catch (Exception ex)
            {
                WriteLog("MFS100.DisposeMediaConnectWatcher.m_MediaConnectWatcher.Stop.ex: " + ex.ToString());
            }
        }

        #endregion ---------------- Private Functions -------------------
    }
}
