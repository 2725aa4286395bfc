/*
 * Validates a launch environment's server list and picks one server from it by ID. TryResolve
 * first runs TryValidateEnvironment over the whole list, which runs TryValidateEndpoint on each
 * entry, and only then searches for the requested ID. As a result, one malformed entry blocks
 * resolving any server, even a valid one. IDs are trimmed and compared case-insensitively
 * throughout.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 以启动页提交的服务器记录作为唯一 origin 事实源。HTTP 和 WebSocket 必须来自同一条记录，
/// 不能由一个请求推导另一个请求。
/// </summary>
public static class AIBackendServerResolver
{
    public const string ProductionServerId = "prod";

    public static bool TryValidateEnvironment(
        AILaunchEnvironmentConfig environment,
        bool requireRealtimeUrl,
        out string error)
    {
        // A null environment, a null list and an empty list all fail with the same message.
        if (environment == null || environment.Servers == null || environment.Servers.Count == 0)
        {
            error = "Server list is empty.";
            return false;
        }

        // Case-insensitive set on trimmed IDs, so "prod" and " PROD " count as duplicates.
        HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool foundProduction = false;
        for (int index = 0; index < environment.Servers.Count; index++)
        {
            AIServerEndpointConfig server = environment.Servers[index];
            if (server == null)
            {
                error = "Server entry at index " + index + " is null.";
                return false;
            }

            string id = server.Id?.Trim();
            if (string.IsNullOrEmpty(id))
            {
                error = "Server ID is empty at index " + index + ".";
                return false;
            }

            if (!seenIds.Add(id))
            {
                error = "Duplicate server ID: " + id;
                return false;
            }

            if (!TryValidateEndpoint(server, requireRealtimeUrl, out error))
            {
                return false;
            }

            // A list without a "prod" entry fails even when every entry is otherwise valid.
            if (string.Equals(id, ProductionServerId, StringComparison.OrdinalIgnoreCase))
            {
                foundProduction = true;
            }
        }

        if (!foundProduction)
        {
            error = "Missing required production server: " + ProductionServerId;
            return false;
        }

        error = string.Empty;
        return true;
    }

    public static bool TryResolve(
        AILaunchEnvironmentConfig environment,
        string serverId,
        bool requireRealtimeUrl,
        out AIServerEndpointConfig server,
        out string error)
    {
        server = null;
        if (!TryValidateEnvironment(environment, requireRealtimeUrl, out error))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(serverId))
        {
            error = "Requested server ID is empty.";
            return false;
        }

        // After validation succeeds, no entry is null and no ID is empty, so the first trimmed,
        // case-insensitive match is returned.
        for (int index = 0; index < environment.Servers.Count; index++)
        {
            AIServerEndpointConfig candidate = environment.Servers[index];
            if (string.Equals(candidate.Id?.Trim(), serverId.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                server = candidate;
                error = string.Empty;
                return true;
            }
        }

        error = "Server ID was not found: " + serverId;
        return false;
    }

    public static bool TryValidateEndpoint(AIServerEndpointConfig server, bool requireRealtimeUrl, out string error)
    {
        if (server == null)
        {
            error = "Server endpoint is null.";
            return false;
        }

        string id = string.IsNullOrWhiteSpace(server.Id) ? "<empty>" : server.Id.Trim();
        if (!IsAbsoluteUrlWithScheme(server.BackendBaseUrl, Uri.UriSchemeHttp, Uri.UriSchemeHttps))
        {
            error = "Server '" + id + "' HTTP BackendBaseUrl must be an absolute http/https URL.";
            return false;
        }

        // The WebSocket URL is checked only when requireRealtimeUrl is set; otherwise it may be
        // empty.
        if (requireRealtimeUrl && !IsAbsoluteUrlWithScheme(server.RealtimeChatWsUrl, "ws", "wss"))
        {
            error = "Server '" + id + "' WebSocket RealtimeChatWsUrl must be an absolute ws/wss URL.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Checks only that the trimmed value parses as an absolute URI with one of the given schemes;
    /// its path, query and port are not inspected.
    /// </summary>
    private static bool IsAbsoluteUrlWithScheme(string value, params string[] acceptedSchemes)
    {
        if (string.IsNullOrWhiteSpace(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri uri))
        {
            return false;
        }

        for (int index = 0; index < acceptedSchemes.Length; index++)
        {
            if (string.Equals(uri.Scheme, acceptedSchemes[index], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
