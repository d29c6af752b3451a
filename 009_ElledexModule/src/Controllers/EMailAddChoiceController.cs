/*
 * Declares the e-mail add choice controller for four object types: contacts, tasks and the two
 * category link types. Each one closes EMailAddChoiceControllerBase over its type and adds no
 * behavior of its own.
 */
using Elledex.Module.BusinessObjects;
using Elledex.Module.Controllers.BaseControllers;

namespace Elledex.Module.Controllers;

public class ContactEMailAddChoiceController : EMailAddChoiceControllerBase<Contact>
{
    public ContactEMailAddChoiceController()
        : base()
    {
    }
}

public class TaskEMailAddChoiceController : EMailAddChoiceControllerBase<BusinessObjects.Task>
{
    public TaskEMailAddChoiceController()
        : base()
    {
    }
}

public class CategoryToContactLinkEMailAddChoiceController : EMailAddChoiceControllerBase<CategoryToContactLink>
{
    public CategoryToContactLinkEMailAddChoiceController()
        : base()
    {
    }
}

public class CategoryToTaskLinkEMailAddChoiceController : EMailAddChoiceControllerBase<CategoryToTaskLink>
{
    public CategoryToTaskLinkEMailAddChoiceController()
        : base()
    {
    }
}
