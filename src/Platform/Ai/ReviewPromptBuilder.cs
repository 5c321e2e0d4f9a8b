/*
 * Turns a ReviewDraftContext into the two chat messages used to draft a parent-facing class
 * review. The system text is fixed and carries the rules: stick to the teacher's points, use
 * second person, 50 to 120 characters, no headings or preamble. The user text lists course, class,
 * lesson, student and rating, then the teacher's points and, if present, the previous review. It
 * performs no I/O and reads nothing but its argument.
 */
using System.Text;

namespace RenraTia.Platform.Ai;

/// <summary>
/// Everything the prompt builder needs to compose an 课后点评 (parent-facing class review)
/// from the teacher's notes. Keeps the builder pure (no DI).
/// </summary>
public record ReviewDraftContext(
    string StudentName,
    string ClassName,
    string CourseName,
    string LessonNo,
    int Rating,
    string TeacherNotes,
    string PreviousReview);

/// <summary>
/// Builds paired (system prompt, user prompt) chat inputs for class-review generation.
/// System prompt carries the hard rules (anti-hallucination, length, tone); the user prompt
/// carries all the per-lesson context.
/// </summary>
public static class ReviewPromptBuilder
{
    /// <summary>
    /// Returns the system prompt with the fixed rules and the user prompt built from <paramref name="context"/>.
    /// </summary>
    public static (string systemPrompt, string userPrompt) Build(ReviewDraftContext context)
    {
        // The system prompt never depends on the context, so the same rules reach the model on
        // every call.
        var system = new StringBuilder();
        system.AppendLine("你是培训机构的课后点评助手，帮老师把课堂要点扩写成一段发给家长的课后点评。");
        system.AppendLine("硬性规则：");
        system.AppendLine("1. 只能基于老师给出的要点扩写，不得虚构任何课堂事实、成绩或表现细节；要点没提到的方面不要展开。");
        system.AppendLine("2. 用第二人称称呼孩子（「你」），语气温暖、面向家长，具体不空洞。");
        system.AppendLine("3. 长度 50~120 字，一到两段，不要标题、不要分点符号、不要客套结尾（如「请家长放心」）。");
        system.AppendLine("4. 包含：本节课表现 + 掌握情况 + 一个需要在家巩固的点（仅当要点或评分有依据时）。");
        system.AppendLine("5. 直接输出点评正文本身，不要任何前言、解释或引号。");

        var user = new StringBuilder();
        user.AppendLine("【课节信息】");
        user.AppendLine($"课程：{context.CourseName}；班级：{context.ClassName}；课节：{context.LessonNo}");
        user.AppendLine($"学生：{context.StudentName}");
        // The rating is inserted as given; nothing here checks it against the stated 1 to 5 range.
        user.AppendLine($"老师评分：{context.Rating} 星（1~5）");

        // Both branches write the same heading, so this section is always present; with blank
        // notes it carries an instruction to write a general review matching the rating without
        // inventing details.
        if (!string.IsNullOrWhiteSpace(context.TeacherNotes))
        {
            user.AppendLine("【老师口述的课堂要点】");
            user.AppendLine(context.TeacherNotes.Trim());
        }
        else
        {
            user.AppendLine("【老师口述的课堂要点】");
            user.AppendLine("（老师未提供要点，请严格按评分水平写一段概括性点评，不得虚构具体细节。）");
        }

        // A blank previous review drops this whole section, heading included.
        if (!string.IsNullOrWhiteSpace(context.PreviousReview))
        {
            user.AppendLine("【上次点评（供衔接语气，避免重复原句）】");
            user.AppendLine(context.PreviousReview.Trim());
        }

        user.AppendLine("请生成这条课后点评。");

        // AppendLine ends each line with Environment.NewLine, so line endings follow the host
        // platform.
        return (system.ToString(), user.ToString());
    }
}
