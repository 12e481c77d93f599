/*
 * Names two cache roles, Active and Replacement, with the values 0 and 1.
 */
namespace CyreTro.MediaServer
{
    enum ECacheType
    {
        Active = 0,
        Replacement = 1,
    }
}
