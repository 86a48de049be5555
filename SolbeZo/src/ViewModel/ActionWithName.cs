/*
 * Pairs a display name with an asynchronous action to run.
 */
namespace SolbeZo.ViewModel;

public class ActionWithName
{
    public string Name { get; set; }
    public Func<Task> Action { get; set; }
}
