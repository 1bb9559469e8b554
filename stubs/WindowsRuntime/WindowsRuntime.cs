// Stand-in for the Windows Runtime parts that WebAccess calls: Windows Hello
// (Windows.Security.Credentials.UI), a sign-in service, with Windows.Foundation.IAsyncOperation<T>
// and the AsTask/GetAwaiter bridges of System.Runtime.WindowsRuntime. It always answers that no
// device is present.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncOperation<TResult>
    {
        TResult GetResults();
    }

    internal sealed class Resultado<T> : IAsyncOperation<T>
    {
        readonly T valor;
        public Resultado(T valor) { this.valor = valor; }
        public T GetResults() { return valor; }
    }
}

namespace Windows.Security.Credentials.UI
{
    public enum UserConsentVerifierAvailability { Available, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy }
    public enum UserConsentVerificationResult { Verified, DeviceNotPresent, NotConfiguredForUser, DisabledByPolicy, DeviceBusy, RetriesExhausted, Canceled }

    /// <summary>
    /// Both calls answer DeviceNotPresent at once and RequestVerificationAsync ignores its message,
    /// so no prompt appears; the real Windows Hello verifier checks the device and asks the user.
    /// </summary>
    public static class UserConsentVerifier
    {
        public static IAsyncOperation<UserConsentVerifierAvailability> CheckAvailabilityAsync()
        {
            return new Resultado<UserConsentVerifierAvailability>(UserConsentVerifierAvailability.DeviceNotPresent);
        }

        public static IAsyncOperation<UserConsentVerificationResult> RequestVerificationAsync(string message)
        {
            return new Resultado<UserConsentVerificationResult>(UserConsentVerificationResult.DeviceNotPresent);
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { return Task.FromResult(source.GetResults()); }
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) { return source.AsTask().GetAwaiter(); }
    }
}
