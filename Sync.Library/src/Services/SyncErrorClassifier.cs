/*
 * Maps a sync exception to a coarse SyncErrorKind. Classify samples network availability once,
 * then walks the exception and its inner exceptions and returns on the first HTTP, cancellation,
 * timeout or socket error it recognizes, handing socket errors to ClassifySocket. Name-resolution,
 * connection and most socket failures split on that sample: NoConnection when no interface is up,
 * ServerUnreachable otherwise.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Sync.Library.Models;

namespace Sync.Library.Services;

/// <summary>
/// Classifies a sync exception into a coarse <see cref="SyncErrorKind"/> bucket.
/// </summary>
public static class SyncErrorClassifier
{
    public static SyncErrorKind Classify(Exception? ex)
    {
        // A null exception reports None, so callers can pass a missing error straight through.
        if (ex is null)
            return SyncErrorKind.None;

        // Sampled once before the loop, so every branch judges against the same network state.
        var networkUp = IsNetworkAvailable();

        for (var current = ex; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case HttpRequestException http:
                    switch (http.HttpRequestError)
                    {
                        // Pas d'interface active → NoConnection ; réseau OK mais résolution DNS KO → ServerUnreachable.
                        case HttpRequestError.NameResolutionError:
                            return networkUp ? SyncErrorKind.ServerUnreachable : SyncErrorKind.NoConnection;
                        case HttpRequestError.ConnectionError:
                            return networkUp ? SyncErrorKind.ServerUnreachable : SyncErrorKind.NoConnection;
                        case HttpRequestError.Unknown:
                            // Continue iterating: the wrapped exception may be a SocketException.
                            continue;
                        default:
                            return SyncErrorKind.ServerUnreachable;
                    }

                // TaskCanceledException derives from OperationCanceledException, so an HTTP
                // timeout that surfaces as a cancellation also lands here.
                case OperationCanceledException or TimeoutException:
                    return networkUp ? SyncErrorKind.ServerUnreachable : SyncErrorKind.NoConnection;

                case SocketException socket:
                    return ClassifySocket(socket, networkUp);
            }
        }

        // Reached only when nothing in the chain matched, including an HttpRequestException with
        // Unknown error whose inner exceptions are not recognized either.
        return networkUp ? SyncErrorKind.Other : SyncErrorKind.NoConnection;
    }

    private static SyncErrorKind ClassifySocket(SocketException socket, bool networkUp)
    {
        switch (socket.SocketErrorCode)
        {
            case SocketError.NetworkDown:
            case SocketError.NetworkUnreachable:
            case SocketError.HostNotFound:
            case SocketError.TryAgain:
            case SocketError.NoData:
                return networkUp ? SyncErrorKind.ServerUnreachable : SyncErrorKind.NoConnection;

            // These errors arise while reaching or talking to the remote host, so they report
            // ServerUnreachable whatever the local network state.
            case SocketError.ConnectionAborted:
            case SocketError.ConnectionReset:
            case SocketError.TimedOut:
            case SocketError.ConnectionRefused:
            case SocketError.HostDown:
            case SocketError.HostUnreachable:
                return SyncErrorKind.ServerUnreachable;

            // An unlisted code, for example AccessDenied, still splits on network availability
            // like the first group.
            default:
                return networkUp ? SyncErrorKind.ServerUnreachable : SyncErrorKind.NoConnection;
        }
    }

    private static bool IsNetworkAvailable()
    {
        try
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
        catch
        {
            // On ne sait pas → assume network up so Classify falls back to ServerUnreachable rather
            // than NoConnection (the safer message for a user diagnosing a stuck state).
            return true;
        }
    }
}
