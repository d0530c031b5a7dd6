/*
 * Names the certificate store locations. Each member's Description holds its short code, None's
 * code is empty, and the numbers run from 0 to 9 in declaration order.
 */
using System.ComponentModel;

namespace Briraria.Carma.Cryptography.PKI;

/// <summary>
/// Расположение хранилища сертификатов; Description даёт код расположения для сервиса.
/// </summary>
public enum CarmaStoreLocation
{
    [Description("")] None = 0,
    [Description("sscu")] CurrentUser,
    [Description("sscs")] CurrentService,
    [Description("sslm")] LocalMachine,
    [Description("sslmgp")] LocalMachineGroupPolicy,
    [Description("sscugp")] CurrentUserGroupPolicy,
    [Description("sss")] Services,
    [Description("ssu")] Users,
    [Description("sslme")] LocalMachineEnterprise,
    [Description("remote")] Remote
}
