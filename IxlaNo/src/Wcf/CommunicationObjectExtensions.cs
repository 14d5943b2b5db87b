/*
 * Shuts down a WCF communication object: a faulted object is aborted, since Close is not usable on
 * it, and any other object gets a graceful Close with Abort as the fallback when Close throws.
 */
using System.ServiceModel;

namespace IxlaNo.Wcf
{
    public static class CommunicationObjectExtensions
    {
        public static void CloseOrAbort(this ICommunicationObject communicationObject)
        {
            if (communicationObject.State == CommunicationState.Faulted)
            {
                communicationObject.Abort();
            }
            else
            {
                try
                {
                    communicationObject.Close();
                }
                catch
                {
                    // The catch takes every exception, so a failed Close never reaches the caller.
                    communicationObject.Abort();
                }
            }
        }
    }
}
