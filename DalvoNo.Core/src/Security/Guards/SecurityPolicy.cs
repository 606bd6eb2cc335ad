/*
 * Three policies, Disable, Hide and Collapse, with Disable as the default value.
 */
namespace DalvoNo.Core.Security.Guards
{
    public enum SecurityPolicy { Disable, Hide, Collapse }
}
