/*
 * Collects every machine image by following the paging links that ImageRESTOps returns until none
 * remain. Each ImageOps builds its own ImageRESTOps and passes itself as that object's error
 * callback. Errors recorded through SetLastErrorString therefore land in LastErrorString and are
 * forwarded to the parent callback when one was given.
 */
using AzureSDKWrapper.AzureCommon.Compute.Images;
using AzureSDKWrapper.AzureCommon.Compute.Models;
using System;
using System.Collections.Generic;
using System.Threading;

namespace AzureSDKWrapper.AzureCommon
{
    public class ImageOps : ILastErrorInfoCallback
    {
        public ImageRESTOps ImageRESTOps { get; }
        private IAzureLogger _logger;
        /// <summary>
        /// Falls back to AzureLoggerSingleton.Instance while no logger is set, for example when a
        /// constructor is passed null.
        /// </summary>
        private IAzureLogger AzureLogger { get => _logger ?? AzureLoggerSingleton.Instance; set => _logger = value; }
        private IAzureConnection AzConnection { get; }
        public bool TimeToQuit { get; set; }
        private CancellationTokenSource CancellationTokenSource { get; set; }

        public ILastErrorInfoCallback ParentLastErrorInfoCallback { get; }

        private string _lastErrorString = "";
        /// <summary>
        /// Every assignment is pushed to ParentLastErrorInfoCallback when one exists, so an error
        /// set by ImageRESTOps travels up the chain.
        /// </summary>
        public string LastErrorString { get => _lastErrorString; set { _lastErrorString = value; if ( ParentLastErrorInfoCallback != null) { ParentLastErrorInfoCallback.SetLastErrorString(_lastErrorString); } } }

        public ImageOps(IAzureCompute azCompute)
        {
            ImageRESTOps = new ImageRESTOps(azCompute.AzureConnection, azCompute.AzureLogger, this, azCompute.CancellationTokenSource);
            AzureLogger = azCompute.AzureLogger;
            ParentLastErrorInfoCallback = azCompute.ComputeLastErrorInfoCallback;
            AzConnection = azCompute.AzureConnection;
            CancellationTokenSource = azCompute.CancellationTokenSource;
        }

        /// <summary>
        /// This constructor creates its own CancellationTokenSource, which is not passed to
        /// ImageRESTOps.
        /// </summary>
        public ImageOps(IAzureConnection connection, IAzureLogger logger, ILastErrorInfoCallback lastErrorInfoCallback)
        {
            ImageRESTOps = new ImageRESTOps(connection, logger, this);
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;
            CancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Lets the caller supply the ARM REST layer, which is assigned to ImageRESTOps right after
        /// it is constructed.
        /// </summary>
        public ImageOps(IAzureConnection connection, IAzureLogger logger, IAzureARMRESTOps armRESTOps, ILastErrorInfoCallback lastErrorInfoCallback, CancellationTokenSource cancellationTokenSource)
        {
            ImageRESTOps = new ImageRESTOps(connection, logger, this, cancellationTokenSource)
            {
                ARMRESTOps = armRESTOps
            };
            AzureLogger = logger;
            ParentLastErrorInfoCallback = lastErrorInfoCallback;
            AzConnection = connection;
            CancellationTokenSource = cancellationTokenSource;
        }

        public void SetLastErrorString(string errorString)
        {
            LastErrorString = errorString;
        }


        /// <summary>
        /// GetImages returns the first page and a next link, and each GetNextImages call replaces
        /// nextLink by ref with the following link. Example: pages of 100, 100 and 40 images, with
        /// an empty link after the last page, give 240 images and true. If a page fails, the loop
        /// stops, Images holds the pages gathered so far, and the method returns false. An
        /// exception sets Images to null instead.
        /// </summary>
        public bool GetAllImages(out List<Image> Images)
        {
            try
            {
                Images = new List<Image>();
                string nextLink;
                bool result = ImageRESTOps.GetImages(out List<Image> pageImages, out nextLink);
                if (result)
                {
                    Images.AddRange(pageImages);
                }
                while (result && !string.IsNullOrEmpty(nextLink))
                {
                    result = ImageRESTOps.GetNextImages("All ResourceGroups", ref nextLink, out pageImages);
                    if (result)
                    {
                        Images.AddRange(pageImages);
                    }
                }
                if (!result)
                {
                    AzureLogger.Error("GetAllImages", "Error retrieving full image list in subscription");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Only the message goes into LastErrorString, which also forwards it to the parent
                // callback; the full exception is written to the log.
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllImages", "Exception - [{0}]", new object[] { ex.ToString() });
                Images = null;
                return false;
            }
        }


        /// <summary>
        /// Runs the same paging loop. The first page comes from GetImagesByResourceGroup, so only
        /// that group's images are listed. resourceGroup is passed to GetNextImages for the later
        /// pages and appears in the error message.
        /// </summary>
        public bool GetAllImagesInResourceGroup(string resourceGroup, out List<Image> Images)
        {
            try
            {
                Images = new List<Image>();
                string nextLink;
                bool result = ImageRESTOps.GetImagesByResourceGroup(resourceGroup, out List<Image> pageImages, out nextLink);
                if (result)
                {
                    Images.AddRange(pageImages);
                }
                while (result && !string.IsNullOrEmpty(nextLink))
                {
                    result = ImageRESTOps.GetNextImages(resourceGroup, ref nextLink, out pageImages);
                    if (result)
                    {
                        Images.AddRange(pageImages);
                    }
                }
                if (!result)
                {
                    AzureLogger.Error("GetAllImages", "Error retrieving full image list in resource group [{0}]", new object[] { resourceGroup });
                }

                return result;
            }
            catch (Exception ex)
            {
                LastErrorString = ex.Message;
                AzureLogger.Error("GetAllImages", "Exception - [{0}]", new object[] { ex.ToString() });
                Images = null;
                return false;
            }
        }
    }
}
