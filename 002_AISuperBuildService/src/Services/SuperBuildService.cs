/*
 * Serves gRPC calls for a health probe and for one evaluation task at a time. EvaluateProcess
 * creates and starts an EvaluateController, and EvaluateResult and EvaluateCancel find that
 * controller by the ID the caller passes back. The controller sits in a static field, so every
 * service instance and every call share it, and starting a new task replaces it. Callers are
 * expected to start a task, then poll results with the returned ID, optionally cancelling; before
 * any start, result and cancel reply failed with error code 9004.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using AISuperBuildService.Controller;
using AISuperBuildService.Global;
using System.Diagnostics;
using AISuperBuildService;
using static AISuperBuildService.AISuperBuildService;

namespace AISuperBuildService.Services
{
    public class SuperBuildService : AISuperBuildServiceBase
    {
        private readonly ILogger<SuperBuildService> _logger;

        public SuperBuildService(ILogger<SuperBuildService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Answers with a fixed "ok" status without touching the evaluation controller, so it
        /// responds the same whether or not a task is running.
        /// </summary>
        public override Task<HealthReply> Health(Empty request, ServerCallContext context)
        {
            return Task.FromResult(new HealthReply
            {
                Status = "ok"
            });
        }

        // calibrating: the controller, only a single task is allowed at a time
        private static EvaluateController evaluateController;
        /// <summary>
        /// Only EvaluateProcess takes this lock; the result and cancel handlers read the static
        /// controller without it.
        /// </summary>
        private static readonly object processLock = new object();

        public override Task<EvaluateProcessReply> EvaluateProcess(EvaluateProcessRequest request, ServerCallContext context)
        {
            // The check and the start run under one lock, so concurrent requests start one task.
            lock (processLock)
            {
                // While the current task reports processing, no new task is started; the caller
                // gets the running task's ID and status with error code 0.
                if (evaluateController != null && evaluateController.GetStatus().Equals(BackendState.TaskStatus.processing.ToString()))
                {
                    return Task.FromResult(new EvaluateProcessReply
                    {
                        Id = evaluateController.GetId(),
                        Status = evaluateController.GetStatus(),
                        ErrorCode = 0
                    });
                }

                // A controller in any other state is replaced here, so a later EvaluateResult with
                // the previous task's ID gets error 9003.
                evaluateController = new EvaluateController();
                var errorCode = evaluateController.Process(request);

                var task_Id = evaluateController.GetId();

                return Task.FromResult(new EvaluateProcessReply
                {
                    Id = task_Id,
                    Status = evaluateController.GetStatus(),
                    ErrorCode = errorCode
                });
            }
        }

        // Calibrating: If a task ID is found, the onlineeval results will return
        public override Task<EvaluateResultReply> EvaluateResult(EvaluateResultRequest request, ServerCallContext context)
        {
            var status = BackendState.TaskStatus.cancelled.ToString();
            var report = "";
            int score = -1;
            int commentIndex = -1;
            int errorCode = 0;
            if (evaluateController != null)
            {
                // Only the ID of the latest started task matches; any other ID, including an older
                // task's, falls to the 9003 branch.
                if (request.Id.Equals(evaluateController.GetId()))
                {
                    status = evaluateController.GetStatus();
                    score = evaluateController.GetScore();
                    commentIndex = evaluateController.GetCommentIndex();
                    errorCode = evaluateController.GetErrorCode();
                    // The report is filled only once the task is completed; in every other state
                    // it stays empty, while score, comment index and error code still come from
                    // the controller.
                    if (status == BackendState.TaskStatus.completed.ToString())
                    {
                        report = evaluateController.GetReport();
                    }


                }
                else
                {
                    status = BackendState.TaskStatus.failed.ToString();
                    errorCode = 9003;
                }

            }
            else
            {
                status = BackendState.TaskStatus.failed.ToString();
                errorCode = 9004;
            }
            return Task.FromResult(new EvaluateResultReply
            {
                Status = status,
                Score = score,
                CommentIndex = commentIndex,
                ErrorCode = errorCode,
                Report = report
            });
        }

        // Calibrating: If a task ID is found, clear the task information
        public override Task<EvaluateCancelReply> EvaluateCancel(EvaluateCancelRequest request, ServerCallContext context)
        {
            var status = BackendState.TaskStatus.failed.ToString();
            int errorCode = 0;
            if (evaluateController != null)
            {
                if (request.Id.Equals(evaluateController.GetId()))
                {
                    // The controller stays in the static field after cancelling, so EvaluateResult
                    // with the same ID still matches and reports whatever status the controller
                    // now holds.
                    evaluateController.CancelTask(request.Id);
                    status = BackendState.TaskStatus.cancelled.ToString();
                }
                else
                {
                    status = BackendState.TaskStatus.failed.ToString();
                    errorCode = 9003;
                }

            }
            else
            {
                status = BackendState.TaskStatus.failed.ToString();
                errorCode = 9004;
            }

            return Task.FromResult(new EvaluateCancelReply
            {
                Status = status,
                ErrorCode = errorCode
            });
        }

    }
}
