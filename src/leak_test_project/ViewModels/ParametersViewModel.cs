/*
 * Defines a view model with no members of its own beyond an empty constructor.
 */
using leak_test_project.ViewModels.Core;

namespace leak_test_project.ViewModels
{
    public class ParametersViewModel : ObservableObject
    {
        public ParametersViewModel()
        {
        }
    }
}
