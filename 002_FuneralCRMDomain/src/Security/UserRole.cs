namespace FuneralCRM.Domain.Security;

/// <summary>
/// User roles. <see cref="Admin"/> gates the ATS settings area.
/// </summary>
public enum UserRole { Unknown, Admin, Manager, Employee, Worker }

/// <summary>
/// Actions that can be locked down per account.
/// </summary>
public enum Permission
{
    /// <summary>
    /// Each value names one action that can be locked for an account; the trailing comment is its
    /// scope.
    /// </summary>
    EditCatalog,        // create/edit catalog items
    EditSizeGroups,     // add/edit size-group analogs
    ConfirmOrder,       // confirm an order
    CompleteOrder,      // complete an order
    UseCart,            // put products in the cart
    DeleteOrder,        // delete an order
    AddPayment,         // add a payment
    DeletePayment,      // delete / cancel a payment
    EditStock,          // adjust stock
    AddTask,            // create a task
    OrdersRead          // open the orders list
}
