/*
 * Checks a remote server for newer game content and installs it on a background thread, exposing
 * progress through State and StateDescription. Initialise starts the worker. The worker compares
 * the remote version with the local Content.xml version, downloads the zip into the content
 * folder, extracts it over existing files, reloads the map and ends in Finished. The download
 * result passes between steps through the shared _localContentZipFile field. Failures are reported
 * through Program.ReportError and turned into failure states.
 */
using System.Net;
using System.IO;
using System.IO.Compression;

using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Undrium.Components;

namespace Undrium.Components
{
    public static class UpdateHelper
    {
        public enum UpdateState
        {
            Ready,
            ContactingServer,
            ServerError,
            NoUpdates,
            DownloadingUpdates,
            DownloadFailed,
            InstallingUpdates,
            InstallFailed,
            InstallationComplete,
            ConnectionError,
            Finished
        }
        private static int _stateCounter = 0;
        private static string _localContentZipFile = string.Empty;

        //Strings and parameters; the environment variable UNDRIUM_UPDATE_SERVER replaces the server address
        private static string _SERVER_URL => System.Environment.GetEnvironmentVariable("UNDRIUM_UPDATE_SERVER") ?? "http://www.selrelix.co.uk/undrium";
        private static string _VERSION_URL => _SERVER_URL + "/contentversion.ashx";
        private static string _CONTENT_URL => _SERVER_URL + "/Content[VERSION].zip";

        /// <summary>
        /// Indexed by the ordinal of UpdateState, so entries must stay in the same order as the
        /// enum; for example ServerError, value 2, shows the third entry.
        /// </summary>
        private static string[] _stateDescription = new string[]{
            "READY",
            "CONTACTING SERVER",
            "UNABLE TO CONTACT SERVER",
            "NO UPDATES AVAILABLE",
            "DOWNLOADING UPDATES",
            "DOWNLOAD FAILED",
            "INSTALLING UPDATES",
            "INSTALLATION FAILED",
            "INSTALLATION COMPLETE",
            "CONNECTION ERROR",
            "FINISHED"
        };

        public static string StateDescription
        {
            get
            {
                return _stateDescription[(int)State];
            }
        }
        public static UpdateState State{get;private set;} = UpdateState.Ready;


        public static void Initialise()
        {
            SetState(UpdateState.Ready);
            // The update runs on its own thread, so Initialise returns at once while State keeps
            // advancing.
            Thread updateThread = new Thread(DoUpdateProcess);
            updateThread.Start();
        }
        private static void DoUpdateProcess()
        {
            SetState(UpdateState.ContactingServer);

                Thread.Sleep(1000);

            // A result of 0 means the version request failed and leads to ServerError; only a
            // remote version above the local one triggers a download.
            int contentVersion = GetContentVersion();
            if (contentVersion > 0)
            {
                if (contentVersion > Utility.GetContentVersion())
                {
                    SetState(UpdateState.DownloadingUpdates);
                    GetContentZipFile(contentVersion);                   
                    Thread.Sleep(1000);

                    // GetContentZipFile clears this path on any download error, so an empty value
                    // here means the download failed.
                    if (_localContentZipFile != string.Empty)
                    {
                        SetState(UpdateState.InstallingUpdates);
                        if (UnzipContentFile(_localContentZipFile))
                        {
                            Thread.Sleep(1000);
                            //Perform any initialisation that will need to read
                            //new content - i.e. read the map that is about to be displayed
                            MapHelper.Initialise();
                            SetState(UpdateState.InstallationComplete);
                            Thread.Sleep(3000);
                        }
                        else
                        {
                            SetState(UpdateState.InstallFailed);
                            Thread.Sleep(3000);
                        }
                    }
                    else
                    {
                        SetState(UpdateState.DownloadFailed);
                        Thread.Sleep(3000);
                    }
                }
                else
                {
                    SetState(UpdateState.NoUpdates);
                    Thread.Sleep(3000);
                }
            }
            else
            {
                SetState(UpdateState.ServerError);
                Thread.Sleep(3000);
            }
            // Every branch reaches this point after pausing on its outcome state.
            SetState(UpdateState.Finished);
        }

        private static void SetState(UpdateState newState)
        {
            State = newState;
            _stateCounter = 0;
        }

        //The content version is a single int
        private static int GetContentVersion()
        {
            // Only the first byte of the response is taken as the version, so values range from 0
            // to 255; any failure leaves 0.
            int version = 0;
            try
            {
                using(WebClient wc = new WebClient())
                    version = wc.DownloadData(_VERSION_URL)[0];
            }
            catch (System.Exception ex)
            {
                Program.ReportError(ex.Message, ex.ToString());
            }
            return version;
        }
        private static async void GetContentZipFile(int version)
        {
            try
            {
                // For version 7 the [VERSION] token is replaced to name the file Content7.zip
                // under the server address.
                string contentUrl = _CONTENT_URL.Replace("[VERSION]", version.ToString());
               _localContentZipFile = Path.Combine(FileHelper.GetContentFolder(), "ContentUpdate.zip");
               // The method has no await, so it runs to completion before returning, and
               // Task.WaitAll blocks until the file is written; a failure surfaces as an exception
               // caught below.
               using(HttpClient hc = new HttpClient())
                    Task.WaitAll(new List<Task>(){ DownloadFileAsync(hc, _localContentZipFile, contentUrl) }.ToArray());
            }
            catch (System.Exception ex)
            {
                _localContentZipFile = string.Empty;   
                Program.ReportError(ex.Message, ex.ToString());
            }
       }

        private static bool UnzipContentFile(string contentZipFile)
        {
            bool result = false;
            try{
                // Extraction overwrites existing content files, and the zip is deleted only after
                // extraction succeeds; any exception yields false, which the caller turns into
                // InstallFailed.
                ZipFile.ExtractToDirectory(contentZipFile, FileHelper.GetContentFolder(), true);
                System.IO.File.Delete(_localContentZipFile);
                result = true;
            }
            catch (System.Exception ex)
            {
                Program.ReportError(ex.Message, ex.ToString());
            }
            return result;
        }
        private static async Task DownloadFileAsync(HttpClient client, string filename, string url)
        {
            // The whole file is held in memory, then written to disk in one call, replacing any
            // earlier copy.
            var fileContent = await client.GetByteArrayAsync(url);
            File.WriteAllBytes(filename, fileContent);           
        }
    }
}
