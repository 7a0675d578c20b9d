/*
 * Declares a settings type identical to ExchangeWebservicesSettings, with no members of its own.
 */
namespace BravaLor.Datasources.ExchangeWebServices.RUS2015
{
    public class ExchangeWebservicesSimpleSettings: ExchangeWebservicesSettings
    {
    }
}
