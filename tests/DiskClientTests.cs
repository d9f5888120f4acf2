using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NormeVio.Common;
using NormeVio.DomainModel.Logic;
using NormeVio.DomainModel.Models;
using Xunit;

namespace Tests
{
    public class DiskClientTests
    {
        [Fact]
        public void SqlMapperCreatesInsertsSelectsAndDeletesOnADatabaseFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string cs = "Data Source=" + Path.Combine(dir, "test.db3");
            var helper = new SQLiteHelper();
            helper.CreateDataBase(cs);
            helper.ExecuteQuery(helper.GetCommandTextForCreateTable(new SyncInfo()), cs);

            helper.Insert(new SyncInfo { AbsoluteSyncPath = @"C:\Disk", UserUUID = "u1", CreationDate = new DateTime(2020, 1, 2, 3, 4, 5), IsFlushed = true }, cs);
            helper.Insert(new SyncInfo { AbsoluteSyncPath = @"D:\It's", UserUUID = "u2" }, cs);

            var found = helper.Select<SyncInfo>("UserUUID = 'u1'", "", "", cs);
            Assert.Single(found);
            Assert.Equal(@"C:\Disk", found[0].AbsoluteSyncPath);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), found[0].CreationDate);
            Assert.True(found[0].IsFlushed);
            Assert.True(found[0].ID > 0);
            Assert.Equal(@"D:\It's", helper.Select<SyncInfo>("AbsoluteSyncPath = '" + helper.PrepareStringForDB(@"D:\It's") + "'", "", "", cs)[0].AbsoluteSyncPath);

            helper.Delete<SyncInfo>("UserUUID = 'u1'", cs);
            Assert.Equal(1, helper.GetCountOfElements<SyncInfo>("", cs));
            Assert.Equal("u2", helper.Select<SyncInfo>("", "", "", cs)[0].UserUUID);
        }

        [Fact]
        public void RelativeAndAbsolutePathsFollowTheSyncFolder()
        {
            Assert.Equal(@"Docs\a.txt", FileHelper.GetRelativePath(@"C:\Disk\Docs\a.txt", @"C:\Disk", false));
            Assert.Equal(@"Docs\A\", FileHelper.GetRelativePath(@"c:\disk\Docs\A", @"C:\Disk\", true));
            Assert.Equal("", FileHelper.GetRelativePath(@"C:\Disk", @"C:\Disk", true));
            Assert.Equal(@"E:\Other\a.txt", FileHelper.GetRelativePath(@"E:\Other\a.txt", @"C:\Disk", false));
            Assert.Equal(@"C:\Disk\Docs\a.txt", @"Docs\a.txt".GetAbsolutePath(@"C:\Disk"));
            Assert.Equal(@"C:\Disk\Docs\a.txt", @"Docs\a.txt".GetAbsolutePath(@"C:\Disk\"));
        }

        [Fact]
        public void Md5OfAFileIsItsContentsHash()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "The quick brown fox jumps over the lazy dog", Encoding.ASCII);
            Assert.Equal("9e107d9d372bb6826bd81d3542a419d6", FileHelper.GetMd5Hash(path));
            Assert.Null(FileHelper.GetMd5Hash(path + ".missing"));
        }

        [Fact]
        public void TreeBuilderHangsAChildListedBeforeItsParentUnderThatParent()
        {
            var builder = new TreeBuilder(new List<BaseTreeNode>
            {
                new BaseTreeNode { NodeID = @"Docs\a.txt", ParentNodeID = @"Docs\" },
                new BaseTreeNode { NodeID = @"Gone\b.txt", ParentNodeID = @"Gone\" },
                new BaseTreeNode { NodeID = @"Docs\", ParentNodeID = "" },
            });
            Assert.Same(builder.FindByID(@"Docs\"), builder.FindByID(@"Docs\a.txt").Parent);
            Assert.Null(builder.FindByID(@"Gone\b.txt").Parent.Data);
        }

        [Fact]
        public void TreeBuilderWithoutNodesIndexesNothing()
        {
            var builder = new TreeBuilder();
            builder.MakeIndexesInTree();
            Assert.Null(builder.FindByLeftRight(0, int.MaxValue));
        }

        [Theory]
        [InlineData("NormeMex.exe", "'/i'")]
        [InlineData("GaldeRa.exe", "'/i'")]
        public void HelperProgramsPrintTheirUsage(string program, string expected)
        {
            string output = StandIns.Run("mono", Path.Combine(Path.GetDirectoryName(typeof(FileHelper).Assembly.Location), program));
            Assert.Contains(expected, output);
        }
    }
}
