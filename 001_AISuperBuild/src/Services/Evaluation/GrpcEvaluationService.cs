/*
 * Forwards evaluation requests to a remote gRPC service over one channel that the constructor
 * opens and Dispose closes. Only the health check catches errors; the other calls let RpcException
 * reach the caller.
 */
using System;
using System.Threading.Tasks;
using Grpc.Net.Client;
using Microsoft.Extensions.Configuration;
using AISuperBuildService;

namespace AISuperBuild.Services.Evaluation;

/// <summary>
/// 真實的 gRPC 評測服務實作
/// </summary>
public class GrpcEvaluationService : IEvaluationService, IDisposable
{
    private readonly GrpcChannel _channel;
    private readonly AISuperBuildService.AISuperBuildService.AISuperBuildServiceClient _client;

    public GrpcEvaluationService(IConfiguration configuration)
    {
        // Falls back to a local default address when the setting is missing.
        string url = configuration.GetValue<string>("AppSettings:EvaluationGrpcUrl") ?? "http://localhost:5000";
        _channel = GrpcChannel.ForAddress(url);
        _client = new AISuperBuildService.AISuperBuildService.AISuperBuildServiceClient(_channel);
    }

    public async Task<bool> CheckHealthAsync()
    {
        try
        {
            var reply = await _client.HealthAsync(new Google.Protobuf.WellKnownTypes.Empty());
            // Only the exact status text ok counts as healthy; any failure, including an
            // unreachable server, yields false.
            return reply.Status == "ok";
        }
        catch
        {
            return false;
        }
    }

    public async Task<EvaluateProcessReply> StartEvaluationAsync(EvaluateProcessRequest request)
    {
        // 實際呼叫 Grpc
        return await _client.EvaluateProcessAsync(request);
    }

    public async Task<EvaluateResultReply> GetResultAsync(string id)
    {
        return await _client.EvaluateResultAsync(new EvaluateResultRequest { Id = id });
    }

    public async Task<EvaluateCancelReply> CancelEvaluationAsync(string id)
    {
        return await _client.EvaluateCancelAsync(new EvaluateCancelRequest { Id = id });
    }

    /// <summary>
    /// The channel is owned here, so calls made after Dispose fail.
    /// </summary>
    public void Dispose()
    {
        _channel?.Dispose();
    }
}
