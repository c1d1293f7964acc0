/*
 * Checks the client settings: login by user, the off profile that FentetiaEnable selects, the
 * range of ActiveProfile, effect switches kept per profile, graphic equalizer levels, callbacks to
 * other clients, and what a MelnoVo callback hears on ForceUpdate and after one change. Values
 * persist in the shared service, so tests reset the ones that later tests read.
 */
using MelnoVo;
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace GalviVia.Tests
{
    [Collection("Service")]
    public class SettingsTests
    {
        [Fact]
        public void AdminLogsInAndAnUnknownUserIsRefused()
        {
            GalviVia client = ServiceFixture.Client();
            // The client is already logged in as Admin; a second Initialize with an unknown name
            // must still fail.
            Assert.False(client.Initialize("Nobody"));

            // the control app's rights are its own row's, not the admin's
            var db = new SqlceControl();
            db.Initialize();
            Assert.True(db.GetAccessRuleAllowed(db.GetAcessLevel("Admin"), "CanChangeEQ"));
            Assert.False(db.GetAccessRuleAllowed(db.GetAcessLevel("FentetiaControlApp"), "CanChangeEQ"));
            db.Dispose();
        }

        [Fact]
        public void TurningProcessingOffSelectsTheOffProfileAndOnRestoresThePreviousOne()
        {
            GalviVia client = ServiceFixture.Client();
            // Worked case: from profile 2, turning processing off must show profile 6, and turning
            // it on must bring back 2.
            client.ActiveProfile = 2;

            client.FentetiaEnable = false;
            Assert.Equal(6, client.ActiveProfile);
            Assert.False(client.FentetiaEnable);

            client.FentetiaEnable = true;
            Assert.Equal(2, client.ActiveProfile);
            Assert.True(client.FentetiaEnable);
        }

        [Fact]
        public void ActiveProfileIsKeptAndOnlyZeroToFiveAccepted()
        {
            GalviVia client = ServiceFixture.Client();
            client.ActiveProfile = 2;
            // A fresh client reads the 2 kept by the service; 6, the off profile, is refused like
            // -1, and a refused write leaves 2.
            Assert.Equal(2, ServiceFixture.Client().ActiveProfile);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.ActiveProfile = 6);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.ActiveProfile = -1);
            Assert.Equal(2, client.ActiveProfile);
        }

        [Fact]
        public void DAPVersionAndDeviceModesAreListed()
        {
            GalviVia client = ServiceFixture.Client();
            Assert.Equal("2.1.1", client.DAPVersion);
            Assert.Equal(4, client.DeviceModeCount);
            Assert.Equal(new[] { "Laptop", "Stand", "Tent", "Tablet" }, Enumerable.Range(0, 4).Select(client.GetDeviceModeName));
        }

        [Fact]
        public void EffectSwitchesAreKeptPerProfile()
        {
            GalviVia client = ServiceFixture.Client();
            var switches = new Tuple<Func<int>, Action<int>>[]
            {
                Tuple.Create<Func<int>, Action<int>>(() => client.SurroundVirtualizerEnable, v => client.SurroundVirtualizerEnable = v),
                Tuple.Create<Func<int>, Action<int>>(() => client.DialogEnhancerEnable, v => client.DialogEnhancerEnable = v),
                Tuple.Create<Func<int>, Action<int>>(() => client.VolumeLevelerEnable, v => client.VolumeLevelerEnable = v),
                Tuple.Create<Func<int>, Action<int>>(() => client.BassEnhancerEnable, v => client.BassEnhancerEnable = v),
            };
            // For each switch, profile 1 gets 0 and profile 0 gets 1, and each profile must keep
            // its own value; 2 is rejected, and the switch is left at 0 on profile 0.
            foreach (var effect in switches)
            {
                client.ActiveProfile = 1;
                effect.Item2(0);
                client.ActiveProfile = 0;
                effect.Item2(1);
                Assert.Equal(1, effect.Item1());
                client.ActiveProfile = 1;
                Assert.Equal(0, effect.Item1());
                client.ActiveProfile = 0;
                Assert.Equal(1, effect.Item1());
                Assert.Throws<ArgumentException>(() => effect.Item2(2));
                effect.Item2(0);
            }
        }

        [Fact]
        public void GraphicEqualizerLevelsAreKeptInTheAdvancedProfileOnly()
        {
            GalviVia client = ServiceFixture.Client();
            // Twenty levels from -576 up by 60 to 564; the test expects 577 to be out of range.
            int[] levels = Enumerable.Range(0, 20).Select(i => i * 60 - 576).ToArray();
            client.ActiveProfile = 0;
            // Profile 0 must refuse equalizer levels and profile 4 keep them; 19 values give an
            // ArgumentException, and a refused write leaves the stored levels.
            Assert.ThrowsAny<Exception>(() => client.GEQLevels = levels);

            client.ActiveProfile = 4;
            client.GEQLevels = levels;
            Assert.Equal(levels, client.GEQLevels);
            Assert.Throws<ArgumentException>(() => client.GEQLevels = new int[19]);
            Assert.Throws<ArgumentOutOfRangeException>(() => client.GEQLevels = Enumerable.Repeat(577, 20).ToArray());
            Assert.Equal(levels, client.GEQLevels);

            client.ResetGEQ();
            // ResetGEQ must give 20 zeros.
            Assert.Equal(new int[20], client.GEQLevels);
        }

        [Fact]
        public void AChangeIsToldToTheOtherClientsUntilTheyUnregister()
        {
            GalviVia sender = ServiceFixture.Client();
            GalviVia listener = ServiceFixture.Client();
            var sent = new Recorder<IGalviViaEvent>();
            var heard = new Recorder<IGalviViaEvent>();
            sender.RegisterCallback(sent.Sink);
            listener.RegisterCallback(heard.Sink);

            sender.DialogEnhancerEnable = 1;
            ServiceFixture.WaitFor(() => heard.Calls.Contains("OnDialogEnhancerEnableChanged(1)"));
            listener.UnregisterCallback();
            sender.DialogEnhancerEnable = 0;
            Thread.Sleep(300);
            // The listener heard only the first change and the sender's own callback nothing, so a
            // client is not told of its own changes.
            Assert.Single(heard.Calls);
            Assert.Empty(sent.Calls);
        }

        [Fact]
        public void MelnoVoHearsEveryValueOnForceUpdateAndThenOnlyWhatChanged()
        {
            GalviVia client = ServiceFixture.Client();
            // a flat equalizer, so that the tuning holds arrays that are read anew on every update
            client.ActiveProfile = 4;
            client.ResetGEQ();
            // Set to 0 before the APO starts, so that writing 1 later is a change.
            client.VolumeLevelerEnable = 0;
            var apo = new DAXAPO();
            Assert.True(apo.Initialize(ServiceFixture.SpeakerId, 1, "Speakers (Test)", "2.1.1"));
            var events = new Recorder<IDAXAPOEvents>();
            apo.RegisterCallback(events.Sink);

            apo.ForceUpdate();
            // ForceUpdate must call every IDAXAPOEvents method once: the count equals the
            // interface's methods and no name repeats.
            Assert.Equal(typeof(IDAXAPOEvents).GetMethods().Length, events.Calls.Count);
            Assert.Equal(events.Calls.Count, events.Calls.Select(c => c.Substring(0, c.IndexOf('('))).Distinct().Count());

            client.VolumeLevelerEnable = 1;
            ServiceFixture.WaitFor(() => events.Calls.Contains("OnChangeVolumeLevelerEnable(1)"));
            // The pause lets any extra calls arrive, so the count shows that the change brought
            // exactly one more.
            Thread.Sleep(300);
            Assert.Equal(typeof(IDAXAPOEvents).GetMethods().Length + 1, events.Calls.Count);
            Assert.Equal(1, apo.VolumeLevelerEnable);
            apo.Uninitialize();
            client.VolumeLevelerEnable = 0;
        }
    }
}
