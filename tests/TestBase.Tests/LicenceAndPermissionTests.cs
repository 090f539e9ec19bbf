using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using MelviRix.Test.Base;
using Xunit;

namespace TestBase.Tests
{
    public class LicenceTests
    {
        // The server runs as the trial the code describes: no end user and an all-zero ProductInfo.
        static readonly ServerInfo Trial = new ServerInfo { EndUserName = "", ProductInfo = new byte[64] };

        [Fact]
        public void AnAssemblyWithoutAGuidAttributeIsRejected()
        {
            Assert.Null(Attribute.GetCustomAttribute(typeof(ServerInfo).Assembly, typeof(GuidAttribute)));
            Assert.False(Trial.IsValidDLL(typeof(ServerInfo).Assembly));
        }

        [Fact]
        public void AProductDllWhoseProductByteIsZeroIsRejected()
        {
            // A plug-in carrying the first product GUID, which ProductInfo[4] would have to enable.
            var guid = new CustomAttributeBuilder(typeof(GuidAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "e60a55b7-e258-4885-9201-18c9ed17a905" });
            AssemblyBuilder plugin = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ProductPlugin"), AssemblyBuilderAccess.Run, new[] { guid });
            Assert.NotNull(Attribute.GetCustomAttribute(plugin, typeof(GuidAttribute)));

            Assert.False(Trial.IsValidDLL(plugin));
        }

        [Fact]
        public void AnEmptyEndUserNameIsATrial()
        {
            Assert.True(Trial.IsTrialVersion());
            Assert.True(new ServerInfo().IsTrialVersion());
        }
    }

    public class PermissionTests
    {
        static User UserWith(params Permit[] permits)
        {
            var role = new Role();
            role.Permissions.AddRange(permits);
            var user = new User();
            user.Roles.Add(role);
            return user;
        }

        [Fact]
        public void APermissionIsGrantedByAStoredPermitOfItsName()
        {
            User user = UserWith(new Permit { id = 5, innerName = "StartStop" }, new Permit { id = -1, innerName = "ManageTest" });

            Assert.True(user.IsPermitted(PermissionType.StartStop));
            // A permit that was never stored (id -1) grants nothing.
            Assert.False(user.IsPermitted(PermissionType.ManageTest));
            Assert.False(user.IsPermitted(PermissionType.AckAlarm));
            Assert.True(new User { IsAdmin = true }.IsPermitted(PermissionType.AckAlarm));
        }

        [Fact]
        public void TheWebSuperUserNameWithAWrongPasswordIsRefused()
        {
            User u;
            Assert.False(User.CheckWebSuperUser("1CC25634-956E-4FA2-9074-8FAD29A5", new byte[16], out u));
            Assert.Null(u);
            Assert.False(User.CheckWebSuperUser("admin", new byte[16], out u));
            Assert.True(User.IsNormalUser("admin"));
        }

        [Fact]
        public void TheWebSuperUserTakesThePasswordOfTheSetting()
        {
            // WebSuperUserPassword of this project's App.config.
            User u;
            Assert.True(User.CheckWebSuperUser("1CC25634-956E-4FA2-9074-8FAD29A5", MD5.Create().ComputeHash(Encoding.Default.GetBytes("web-password")), out u));
            Assert.True(u.IsAdmin);
            Assert.False(User.IsNormalUser(u.Name));
        }
    }

    public class StatusAndLabelTests
    {
        [Fact]
        public void RunStateAndConditionFlagsAreReadApart()
        {
            TestRunStatus stoppedByCondition = TestRunStatus.Finished | TestRunStatus.StopConditionMatched;
            Assert.True(stoppedByCondition.IsTestFinished());
            Assert.True(stoppedByCondition.IsTestStopConditionMatched());
            Assert.False(stoppedByCondition.IsTestStartConditionMatched());
            Assert.False(stoppedByCondition.IsTestPausing());

            Assert.True((TestRunStatus.Finished | TestRunStatus.TestPausing).IsTestPausing());
            Assert.False((TestRunStatus.Running | TestRunStatus.TestPausing).IsTestPausing());
            Assert.True((TestRunStatus.Running | TestRunStatus.StartConditionMatched).IsTestRunning());
            Assert.True(TestRunStatus.Abnormal.IsTestFinished());
        }

        [Fact]
        public void ChannelAndTerminalLabels()
        {
            Assert.Equal("CH012", ChannelLabelMaker.MakeDevChannelLabel(12));
            Assert.Equal("CHC007", ChannelLabelMaker.MakeDevChannelLabel(0x42000007));
            Assert.Equal("TE005A", ChannelLabelMaker.MakeBenchTerminalLabel(0x80000005));
            Assert.Equal("", ChannelLabelMaker.MakeDevChannelLabel(0xC0000001));
        }
    }
}
