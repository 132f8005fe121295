/*
 * Background plugin created and listed by BCA_ActionDefinition, under that class's static
 * background id. Its only work is to log the version on Init. TargetEnvironments limits it to the
 * Standalone environment.
 */
using System;
using System.Collections.Generic;
using FenmeFen;
using VideoOS.Platform;
using VideoOS.Platform.Background;

namespace CyneRel
{
    public class BIT_BackgroundActionManager : BackgroundPlugin
    {
        public override Guid Id => BCA_ActionDefinition.BCA_ActionBackgroundPlugin;

        public override string Name => "Ixdalin Enhanced Metadata Actions Background Plugin";

        public override void Init()
        {
            EnvironmentManager.Instance.Log(false, "Ixdalin Enhanced Metadata Actions", "Init" + VersionInfo.VersionInfoString);
        }

        public override void Close()
        {

        }

        public override List<EnvironmentType> TargetEnvironments => new List<EnvironmentType>(){ EnvironmentType.Standalone };

    }
}
