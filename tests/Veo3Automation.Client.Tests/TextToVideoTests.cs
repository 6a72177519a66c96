using Microsoft.UI.Xaml;
using Veo3Automation.Contracts;
using static Veo3Automation.Client.Tests.TestEnvironment;

namespace Veo3Automation.Client.Tests;

[Collection(nameof(StandInServer))]
public sealed class TextToVideoTests(StandInServer server)
{
    [Fact]
    public async Task Each_prompt_becomes_a_job_that_finishes_and_downloads()
    {
        using var api = server.CreateClient();
        // CRLF, a lone CR and LF all separate lines, and each line is trimmed with blank ones
        // dropped, so this input yields three prompts.
        var prompts = CallMainWindow<string[]>("ParsePrompts", " a red fox \r\n\r\n a blue whale\rthird\n");
        Assert.Equal(["a red fox", "a blue whale", "third"], prompts);

        var ids = new List<string>();
        foreach (var prompt in prompts)
        {
            var result = await api.CreateTextToVideoJobAsync(prompt, "client-" + Guid.NewGuid().ToString("N"));
            Assert.True(result.Created);
            ids.Add(result.Job.JobId);
        }

        // Waits until every created id appears as Completed among the caller's latest 200 jobs.
        var jobs = await WaitForAsync(() => api.GetMyJobsAsync(200),
            list => ids.All(id => list.Any(job => job.JobId == id && job.Status == JobStatus.Completed)));
        var finished = new JobViewModel(jobs.Single(job => job.JobId == ids[0]));
        Assert.Equal("Hoàn thành", finished.StatusText);
        Assert.True(finished.CanDownload);
        Assert.Equal(Visibility.Visible, finished.CompletedActionVisibility);
        Assert.Equal(Visibility.Collapsed, finished.FailureVisibility);

        var video = await api.DownloadVideoAsync(finished.JobId, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "job.mp4"));
        Assert.Contains("a red fox", File.ReadAllText(video.FilePath));
        // The reported file name follows TextToVideo-{jobId}.mp4.
        Assert.Equal($"TextToVideo-{finished.JobId}.mp4", video.ResponseFileName);
    }

    [Fact]
    public async Task An_unknown_job_is_null_and_a_bad_limit_is_refused_before_the_call()
    {
        using var api = server.CreateClient();
        Assert.Null(await api.GetJobAsync("no-such-job"));
        // A limit of 0 is rejected by the client before any request, so an argument exception
        // comes back rather than an HTTP error.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => api.GetMyJobsAsync(0));
    }

    [Fact]
    public void Job_statuses_read_as_friendly_texts_and_only_finished_jobs_end_the_list()
    {
        Assert.Equal("Đang xếp batch", JobViewModel.ToFriendlyStatus(JobStatus.Batching));
        Assert.Equal("Đang xử lý", JobViewModel.ToFriendlyStatus(JobStatus.Submitted));
        Assert.Equal("Chờ trong Veo3Go", JobViewModel.ToFriendlyStatus(JobStatus.WaitingInTool));
        Assert.Equal("Đang render 1080p", JobViewModel.ToFriendlyStatus(JobStatus.Rendering1080p));

        // Exactly three statuses count as finished. Batching, Submitted and the other working
        // states keep a job in the list.
        var finished = Enum.GetValues<JobStatus>().Where(status => CallMainWindow<bool>("IsTerminalTextStatus", status));
        Assert.Equal([JobStatus.Completed, JobStatus.Failed, JobStatus.NeedsReview], finished);
    }

    [Fact]
    public void A_failed_job_shows_its_error_without_the_tool_prefix_and_cannot_be_downloaded()
    {
        var now = DateTime.UtcNow;
        var job = new JobDto("job-1", "user", "client", JobType.TextToVideo, "prompt", JobStatus.Failed, now, now,
            null, null, null, "[VEO3_TOOL_FAILURE] Veo3Go timed out", null, 2, "key");
        var failed = new JobViewModel(job);
        Assert.Equal("Veo3Go timed out", failed.ErrorText);
        Assert.Equal(Visibility.Visible, failed.FailureVisibility);
        Assert.False(failed.CanDownload);

        // With a NeedsReview status and no error, the view model supplies its own fallback
        // message.
        failed.UpdateFrom(job with { Status = JobStatus.NeedsReview, Error = null });
        Assert.Equal("Job cần kiểm tra thủ công trước khi tiếp tục.", failed.ErrorText);
        // UpdateFrom refuses a DTO whose job id differs from the one the model was built from.
        Assert.Throws<InvalidOperationException>(() => failed.UpdateFrom(job with { JobId = "job-2" }));
    }
}
