using LanCollab.Desktop.Models;
using LanCollab.Desktop.Services;
using NORVALOR.Shared;

namespace NORVALOR.Tests;

/// <summary>The data engine and settings as the host and the cloud use them, in this process.</summary>
[Collection("engine")]
public class EngineTests
{
    [Fact]
    public void Disk_password_is_stored_as_the_hash_the_server_checks()
    {
        var s = SettingsService.Instance;
        var disk = Path.Combine(InProcess.DataRoot, "diskA");
        s.SharedDisks = new List<string> { disk };
        s.SetDiskPassword(disk + Path.DirectorySeparatorChar, "p@ss");
        var cfg = s.GetDiskConfig(disk.ToUpperInvariant())!;   // found ignoring case and the trailing separator
        Assert.StartsWith("pbkdf2$", cfg.PasswordHash);   // a slow key derivation, not one SHA-256
        Assert.True(s.DiskHasPassword(disk));
        Assert.True(s.VerifyDiskPassword(disk, "p@ss"));
        Assert.False(s.VerifyDiskPassword(disk, "wrong"));
        s.SetDiskPassword(disk, "");
        Assert.False(s.DiskHasPassword(disk));

        s.SetDiskName(disk, "资料盘");
        s.SharedDisks = new List<string>();
        s.PruneDiskConfigs();
        Assert.Null(s.GetDiskConfig(disk));
    }

    private static List<T> Reload<T>(Func<AppDataService, IEnumerable<T>> pick)
    {
        AppDataService.Instance.Initialize();
        return pick(AppDataService.Instance).ToList();
    }

    [Fact]
    public void Save_makes_the_stored_table_equal_the_collection_including_deletes()
    {
        var data = AppDataService.Instance;
        data.People.Add(new PersonItem { Id = "p1", Name = "张三", Account = "zs", IsOnline = true });
        data.People.Add(new PersonItem { Id = "p2", Name = "李四", Account = "ls" });
        data.SavePeople();
        Assert.Equal(new[] { "p1", "p2" }, Reload(d => d.People).Select(p => p.Id));
        Assert.True(data.People.First(p => p.Id == "p1").IsOnline);

        data.People.Remove(data.People.First(p => p.Id == "p1"));
        data.SavePeople();
        Assert.Equal(new[] { "p2" }, Reload(d => d.People).Select(p => p.Id));
    }

    [Fact]
    public void User_info_takes_phone_and_department_from_the_same_accounts_person()
    {
        var auth = AuthService.Instance;
        auth.Register("王五", "ww", "pw", "成员");
        try
        {
            Assert.Equal(("王五", "成员", "", ""), auth.GetUserInfo("ww")!.Value);   // no person yet
            AppDataService.Instance.People.Add(new PersonItem { Id = "p-ww", Name = "王五", Account = "ww", Phone = "138", Department = "研发部" });
            AppDataService.Instance.SavePeople();
            Assert.Equal(("王五", "成员", "138", "研发部"), auth.GetUserInfo("ww")!.Value);
            Assert.Null(auth.GetUserInfo("nobody"));
        }
        finally
        {
            AppDataService.Instance.People.Remove(AppDataService.Instance.People.FirstOrDefault(p => p.Id == "p-ww")!);
            AppDataService.Instance.SavePeople();
            auth.DeleteUser("ww");
        }
    }

    [Fact]
    public void Project_tree_round_trips_and_delete_removes_children()
    {
        var data = AppDataService.Instance;
        var task = new ProjectTask { Title = "设计稿", IsCompleted = true };
        task.Attachments.Add(new ProjectAttachment { Name = "a.fig", Size = "1 MB" });
        var stage = new ProjectStage { Name = "设计" };
        stage.Tasks.Add(task);
        var project = new ProjectItem { Name = "品牌焕新", MemberAvatars = { "王", "陈" } };
        project.Stages.Add(stage);
        project.Members.Add(new ProjectMember { Name = "王小明", TaskCount = 2 });
        project.Files.Add(new ProjectFile { Name = "需求.pdf" });
        data.SaveProject(project);

        var loaded = Reload(d => d.Projects).Single(p => p.Id == project.Id);
        Assert.Equal(new[] { "王", "陈" }, loaded.MemberAvatars);
        var t = loaded.Stages.Single().Tasks.Single();
        Assert.True(t.IsCompleted);
        Assert.Equal("a.fig", t.Attachments.Single().Name);
        Assert.Equal(2, loaded.Members.Single().TaskCount);
        Assert.Equal("需求.pdf", loaded.Files.Single().Name);

        data.DeleteProject(project.Id);
        Assert.DoesNotContain(data.Projects, p => p.Id == project.Id);
        Assert.DoesNotContain(Reload(d => d.Projects), p => p.Id == project.Id);
    }

    [Fact]
    public void Chat_message_ops_update_store_and_conversation()
    {
        var data = AppDataService.Instance;
        var m = new ChatMessage { Id = "m1", ConversationId = "c1", Sender = "张三", Text = "你好", Time = "10:00" };
        data.SaveChatMessage(m);
        Assert.Equal("你好", data.Conversations.Single(c => c.Id == "c1").LastMsg);
        data.SaveChatMessage(new ChatMessage { Id = "m1", ConversationId = "c1", Sender = "张三", IsRecalled = true, Time = "10:01" });
        Assert.Single(data.ChatMessages, x => x.Id == "m1");
        Assert.True(Reload(d => d.ChatMessages).Single(x => x.Id == "m1").IsRecalled);
        data.UpdateChatMessageThumb("m1", "thumb");
        Assert.Equal("thumb", Reload(d => d.ChatMessages).Single(x => x.Id == "m1").ImageThumbBase64);

        data.AddChatMessage(new ChatMessage { Id = "m2", Text = "x" }, "c1");
        data.DeleteChatMessagesByConversation("c1");
        Assert.DoesNotContain(Reload(d => d.ChatMessages), x => x.ConversationId == "c1");
        Assert.True(AppDataService.IsSystemConversationId("system_zs"));
        Assert.False(AppDataService.IsSystemConversationId("c1"));
    }
}
