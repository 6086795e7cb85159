/*
 * Extends UserDto with tenant and object ids, an optional crew member link, a profile and a
 * Created time set at construction. It also has collections of tenants, organizations, FCM tokens,
 * groups and roles, each starting empty. Tenants and UserFCMTokens are get-only, so their lists
 * can only be filled, not replaced.
 */
using ActDataModels.Models;
using System.ComponentModel.DataAnnotations.Schema;

namespace ActDataModels.Models
{
    public class User : UserDto
    {
        public int TenantId { get; set; }
        public string? ObjectId { get; set; }
        public virtual UserCrewMember? UserCrewMemberSingle { get; set; }
        public virtual List<Tenant> Tenants { get; } = new List<Tenant>();
        public virtual List<UserOrganization> UserOrganizations { get; set; } = new List<UserOrganization>();
        public virtual List<UserFCMToken> UserFCMTokens { get; } = new List<UserFCMToken>();
        public virtual List<UserGroup> UserGroups { get; set; } = new List<UserGroup>();
        public virtual ICollection<UserRole> UserRoles { get; set; } = new List<UserRole>();
        public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
        public UserProfile? Profile { get; set; }
    }
}
