/*
 * Checks a new group request: the title must be present and at least three characters long.
 */
using System.ComponentModel.DataAnnotations;

namespace Quanobex.Chat.Application.DTOs
{
    public class CreateGroupDto
    {
        [Required(ErrorMessage = "نام گروه اجباری است.")]
        [MinLength(3, ErrorMessage = "نام گروه باید حداقل ۳ کاراکتر باشد.")]
        public string Title { get; set; } = default!;

        /// <summary>
        /// Required rejects only null, so an empty member list passes this check.
        /// </summary>
        [Required]
        public List<string> MemberUserIds { get; set; } = new();
    }
}
