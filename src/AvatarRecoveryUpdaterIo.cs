/*
 * Puts the updater's I/O behind interfaces: loading and saving a rollback floor, and disposable
 * web requests built by a factory that applies timeout, redirect, size and If-None-Match limits.
 */
using System;

namespace FenneDex.AvatarRecoveryUpdater
{
    internal interface IUpdateRollbackFloorStore
    {
        bool TryLoad(out UpdateRollbackFloor floor, out string error);
        bool TrySaveMonotonic(UpdateRollbackFloor requestedFloor, out UpdateRollbackFloor persistedFloor, out string error);
    }

    internal interface IUpdateWebRequest : IDisposable
    {
        bool IsDone { get; }
        bool Succeeded { get; }
        long ResponseCode { get; }
        string FinalUrl { get; }
        string ResponseEtag { get; }
        string Error { get; }
        byte[] ResponseBytes { get; }
        void Send();
        void Abort();
    }

    internal interface IUpdateWebRequestFactory
    {
        /// <summary>
        /// ifNoneMatch carries an ETag for a conditional GET, and the request reports the server's
        /// reply tag through ResponseEtag.
        /// </summary>
        IUpdateWebRequest CreateGet(string url, int timeoutSeconds, int redirectLimit, int maximumResponseBytes, string ifNoneMatch);
    }
}
