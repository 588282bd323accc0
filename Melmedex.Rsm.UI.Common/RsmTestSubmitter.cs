/*
 * Runs a configuration test job on a background worker and mirrors its progress into a job
 * interactor. SubmitTestJob picks a size that is nonzero only for file-transfer tests, and
 * DoSubmitTestJob uses it to start a basic or big-file test. When an app setting enables it, a
 * mock testing client runs the test instead. The worker resumes an interaction on the job's
 * persistable id, then polls status until it is terminal. Each status is mapped through
 * ConvertClientJobStatusToJobState and pushed to the interactor. Exceptions are logged and
 * rethrown, and the completion handler turns them into a Failed state and an error message box.
 */
using System;
using System.ComponentModel;
using Melmedex.Rsm.Client.Core;
using Melmedex.Rsm.Client.Core.Advanced;
using Melmedex.Rsm.Client.Core.Data.Submission;
using Melmedex.UI.Toolkit;
using Melmedex.Rsm.Client.Common;
using Melmedex.Rsm.Client.Core.Data.Runtime;
using Melmedex.Rsm.Utilities.Locale;
using Melmedex.Rsm.Utilities;

namespace Melmedex.Rsm.UI.Common
{
  internal static class RsmTestSubmitter
  {
    internal static void SubmitTestJob(
      RsmTestDefinition testDefinition,
      Melmedex.UI.Toolkit.Window parent,
      RsmJobInteractor interactor = null)
    {
      // Only FileTransfer tests carry a size; every other type gets 0, and DoSubmitTestJob reads 0
      // as a request for the basic test.
      var bigFileSizeInBytes =
        testDefinition.TestType == AdvancedTestType.FileTransfer
          ? testDefinition.BigFileSizeInMegaBytes
          : 0;

      DoSubmitTestJob(
        new JobDestinationDefinition(testDefinition.ConfiguredQueueName),
        testDefinition.ClientDirectory,
        testDefinition.CleanClientDirectory,
        parent,
        interactor,
        bigFileSizeInBytes);
    }

    private static void DoSubmitTestJob(
      JobDestinationDefinition jobDestination,
      string rootClientDirectory,
      bool cleanClientDirectory,
      Window parent,
      RsmJobInteractor interactor,
      long bigFileSizeInBytes)
    {
      // With no caller-supplied interactor, one is built here with both constructor flags true,
      // and it is used only inside this method's handlers.
      if (interactor == null)
      {
        interactor = new RsmJobInteractor(true, true);
      }

      // The queue is set before the worker starts, so the interactor already knows it when the
      // first state update arrives.
      interactor.ConfiguredQueue = jobDestination.ConfiguredQueue;

      var worker = new BackgroundWorker();

      worker.DoWork +=
        (sender, eventArg) =>
        {
          // These clients are created inside DoWork, so they are built on the worker's thread
          // rather than the caller's.
          var requirements = RequirementsAdvanced.CreateNative();
          var submissionClient = SubmissionFactory.CreateAuto(requirements);
          ITestingClient testingClient = submissionClient.CreateTestingClient();
          var pollingDefaults = ClientPollingDefaults.CreateDefault();

          try
          {
            ITestingClientAsyncResult testResult;

            // The app setting switches the whole run to the mock client; when it is false, the
            // real testing client created above is used.
            var useMockClientAsServerTest =
              ApplicationConfiguration.AppSettingsConfiguration.ClientSettings.Get<bool>(
                "EnableMockSolverTestingClientAsServerTest");

            if (useMockClientAsServerTest)
            {
              var mockTestingClient = new MockSolverTestingClient();

              // A positive size selects large test files and 0 selects small ones; the flags ask
              // for files in a subdirectory whose names mix capitals, spaces and special
              // characters, and for binary content.
              var fileHandler =
                new TestFileHandler(
                  bigFileSizeInBytes > 0 ? TestJobFileSize.Large : TestJobFileSize.Small,
                  TestJobFileCreationFlags.UseSubdirectory | TestJobFileCreationFlags.HasCapitalization |
                  TestJobFileCreationFlags.HasSpaces | TestJobFileCreationFlags.HasSpecialCharacters | TestJobFileCreationFlags.IsBinary,
                  TestJobFileFiltering.Automatic);

              // The same handler is passed for both file roles, and cleanClientDirectory maps to
              // cleanup Always (true) or Never (false).
              var jobController =
                new TestJobController(
                  2,
                  0,
                  fileHandler,
                  fileHandler,
                  TestJobAction.None,
                  TestJobActionTiming.None,
                  cleanClientDirectory
                    ? TestJobCleanupOption.Always
                    : TestJobCleanupOption.Never);

              testResult = mockTestingClient.BasicTestAsync(
                jobDestination.ConfiguredQueue,
                rootClientDirectory,
                jobController);
            }
            else
            {
              // A size of 0 runs the basic test; any other value runs the big-file test with that
              // size passed through unchanged.
              testResult = bigFileSizeInBytes == 0
                ? testingClient.BasicTestAsync(
                  jobDestination,
                  rootClientDirectory,
                  cleanClientDirectory,
                  null)
                : testingClient.BigFileTestAsync(
                  jobDestination,
                  rootClientDirectory,
                  cleanClientDirectory,
                  bigFileSizeInBytes,
                  null);
            }

            var factory = InteractionFactory.CreateAuto(requirements);
            // The interaction is resumed by the test's persistable id, which ties the interactor
            // to the job that was just started.
            interactor.InteractionClient = factory.ResumeInteraction(testResult.PersistableId);

            var status = testResult.CurrentJobStatus;

            // The first state is pushed before polling starts; a null status maps to New.
            interactor.UpdateJobState(ConvertClientJobStatusToJobState(status));

            bool abandoned = false;

            // Each pass waits at most one poll interval, then re-reads and publishes the status.
            // If WaitForCompletion reports completion, the loop exits after that final update even
            // when the status is not yet terminal.
            while (status == null || (status.IsTerminal == false))
            {
              var complete = false;

              if (testResult.WaitForCompletion(
                pollingDefaults.MonitorMillisecondsPollFrequency,
                out abandoned))
              {
                complete = true;
              }

              status = testResult.CurrentJobStatus;

              interactor.UpdateJobState(ConvertClientJobStatusToJobState(status));

              if (complete)
              {
                break;
              }
            }
          }
          catch (Exception ex)
          {
            // The message and the full stack trace are logged as two entries; the rethrow hands
            // the exception to RunWorkerCompleted through eventArg.Error.
            LogService.Log(
              LogLevel.Error,
              "Exception during configuration test {0}",
              ex.Message);
            LogService.Log(
              LogLevel.Error,
              "Exception during configuration test {0}",
              ex.ToFullStackTrace());

            throw;
          }
        };

      worker.RunWorkerCompleted +=
        (sender, eventArg) =>
        {
          // Each error message is followed by a newline, so messages "A" and "B" produce "A\nB\n"
          // in the box.
          if (eventArg.Error != null)
          {
            interactor.UpdateJobState(JobState.Failed);

            var messages = eventArg.Error.Messages();

            string text = "";
            foreach (var msg in messages)
            {
              text = text + msg + "\n";
            }

            UiHelper.ShowMessageBox(
              parent,
              text,
              Message.Format("Error!"),
              MessageBoxType.Error,
              MessageBoxButtons.OK);
          }

          // The worker is disposed whether the run failed or succeeded.
          worker.Dispose();

        };

      worker.RunWorkerAsync();
    }

    /// <summary>
    /// Checks run in a fixed order: null or pending gives New, active gives Queued or Running, and
    /// a terminal status gives Finished, Cancelled or Failed. If a terminal status has none of
    /// those flags set, the method falls through to the Exists check and then to Unknown.
    /// </summary>
    private static JobState ConvertClientJobStatusToJobState(IJobStatus status)
    {
      if (status == null)
      {
        return JobState.New;
      }

      if (status.Pending)
      {
        return JobState.New;
      }

      if (status.IsActive)
      {
        var advanced = status as IJobStatusAdvanced;

        // Queued is available only through IJobStatusAdvanced; an active status that lacks that
        // interface is always reported as Running.
        if ((advanced != null) && (advanced.Queued))
        {
          return JobState.Queued;
        }

        return JobState.Running;
      }

      if (status.IsTerminal)
      {
        // Success is tested before abort and failure, so a status that sets more than one of these
        // flags maps to the first match.
        if (status.Successful == true)
        {
          return JobState.Finished;
        }

        if (status.Aborted == true)
        {
          return JobState.Cancelled;
        }

        if (status.Failed == true)
        {
          return JobState.Failed;
        }
      }

      if (status.Exists == false)
      {
        return JobState.NotFound;
      }

      return JobState.Unknown;
    }
  }
}
