using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NorveRix;

namespace Native
{
    public unsafe partial class SharedMemoryHelper
    {

        /// <summary>
        /// Handles use -1 as the not-open value, not null.
        /// </summary>
        void* m_hMap; // if -1 INVALID_HANDLE
        void* m_hSlipMutex; // if -1 INVALID_HANDLE
        SLIP_CTRL* m_pSlipCtrl; // if 0 NULL
        Int64 m_llMaxSlipSize;
        String fixedDescription;
        private UInt64 durationMS;
        private UInt64 lastSize;
        private bool extendedLogging;

        void* m_hInprogressMap; // if -1 INVALID_HANDLE
        void* m_hInprogressMutex; // if -1 INVALID_HANDLE
        INPROGRESS_RECORDING* m_pInprogressCtrl; // if 0 NULL

        public SharedMemoryHelper()
        {
            // Despite its name this holds true, so the check below turns on logging only when the
            // setting is true.
            bool DEBUG_FALSE = true;

            m_hMap = (void*)-1;
            m_hSlipMutex = (void*)-1;
            m_pSlipCtrl = null;
            m_llMaxSlipSize = 0;
            m_hInprogressMap = (void*)-1;
            m_hInprogressMutex = (void*)-1;
            m_pInprogressCtrl = null;
            fixedDescription = null;
            extendedLogging = false;

            { 
                string registryKey = "/Settings/General/ExtendedLogging";
                if (SettingsHelper.GetInstance().GetSetting(registryKey, false) == DEBUG_FALSE)
                { 
                    this.extendedLogging = true;
                }
            }
            durationMS = 0;

        }

        // Open existing shared file
        [return: MarshalAs(UnmanagedType.U1)]
        public bool Open(string file)
        {
            // The single-argument overload passes false for the second flag.
            return Open(file, false);
        }

        public void Close()
        {
            // Each region is released only if its view was mapped; the handles are then reset so a
            // second Close does nothing.
            if (m_pSlipCtrl != null)
            {

                Module1.UnmapViewOfFile(m_pSlipCtrl);
                Module1.CloseHandle(m_hMap);
                Module1.CloseHandle(m_hSlipMutex);
                m_pSlipCtrl = null;
                m_hMap = ((void*)-1);
                m_hSlipMutex = ((void*)-1);

            }

            if (m_pInprogressCtrl != null)
            {
                Module1.UnmapViewOfFile(m_pInprogressCtrl);
                Module1.CloseHandle(m_hInprogressMap);
                Module1.CloseHandle(m_hInprogressMutex);
                m_pInprogressCtrl = null;
                m_hInprogressMap = ((void*)-1);
                m_hInprogressMutex = ((void*)-1);
            }
        }

        public UInt64 GetLastSize()
        {
            UInt64 currentSize = 0;

            // Get TS timeshifting buffer size
            if (this.m_pSlipCtrl != null)
            {
                // Waits up to 10 s; the result is not checked, so the size is read and the mutex
                // released even after a timeout.
                Module1.WaitForSingleObject(this.m_hSlipMutex, 10000);
                currentSize = (UInt64)(m_pSlipCtrl->Raw.llCurrentSize);
                Module1.ReleaseMutex(this.m_hSlipMutex);
            }

            // get server-side recording size
            else if (m_pInprogressCtrl != null)
            {
                // Win32 WAIT_TIMEOUT.
                uint WAIT_TIMEOUT = 0x00000102;

                // lock InprogressRecording mutex, wait at most 200ms before giving up
                UInt32 tsbufWaitResult = Module1.WaitForSingleObject(this.m_hInprogressMutex, 200);
                // Everything but WAIT_FAILED reads the buffer, a timeout included, even though the
                // mutex is not held then.
                if (tsbufWaitResult != UInt32.MaxValue)
                {
                    INPROGRESS_RECORDING* progressRecording = this.m_pInprogressCtrl;

                    // remember last duration so the GUI can maintain a frozen duration if the shared mem buffer goes away
                    this.durationMS = (UInt64)((progressRecording->end - progressRecording->start));

                    // Only the slip buffer or the in-progress buffer is read, never both; the slip
                    // buffer wins when both are open.
                    currentSize = (UInt64)(progressRecording->size);

                    // remember last size so the GUI can maintain a frozen duration if the shared mem buffer goes away
                    this.lastSize = currentSize;

                    Module1.ReleaseMutex(this.m_hInprogressMutex);

                }

                // if the wait timed out, the timeshift / live record has ended, close the buffer
                if (tsbufWaitResult == WAIT_TIMEOUT)
                {
                    INPROGRESS_RECORDING* progress = this.m_pInprogressCtrl;

                    // A zero card ID leaves the buffer open, so the next call waits again.
                    if (progress->cardId != 0)
                    {
                        // a cardId > 0 might indicate that the TVService feed has stopped and we should release the
                        // shared memory buffer, since the feed was released
                        Logger.Debug("InProgress buffer no longer available. Freezing known duration. (1)");

                        // close the shared mem
                        Module1.UnmapViewOfFile((INPROGRESS_RECORDING*)(this.m_pInprogressCtrl));
                        Module1.CloseHandle((void*)(this.m_hInprogressMap));
                        this.m_pInprogressCtrl = null;
                        this.m_hInprogressMap = (void*)-1;

                        // close the inprogressrecording mutex
                        Module1.ReleaseMutex(this.m_hInprogressMutex);
                        Module1.CloseHandle(m_hInprogressMutex);
                        m_hInprogressMutex = (void*)-1;
                    }
                    else
                    {
                        Logger.Debug("InProgress buffer no longer available. Freezing known duration. (2)");
                    }
                }
            } // End (SHM for GetLastSize)

            GC.KeepAlive(this);
            // 0 when neither buffer is open or the in-progress read did not happen.
            return currentSize;
        }
    }
}
