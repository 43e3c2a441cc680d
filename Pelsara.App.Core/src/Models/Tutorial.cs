/*
 * Describes one tutorial with mutable properties. The strings start empty rather than null, while
 * LearningObjectives may stay null.
 */
using System.Collections.Generic;

namespace Pelsara.App.Models;

public class Tutorial
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Url { get; set; } = "";
    public string Difficulty { get; set; } = "";
    public int DurationMinutes { get; set; }
    public int LessonCount { get; set; }
    public List<string>? LearningObjectives { get; set; }
}
