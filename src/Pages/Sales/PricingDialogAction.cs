/*
 * Holds the outcomes a pricing dialog reports: save, delete or cancel.
 */
using VELVELIA.Mobile.Models;

namespace VELVELIA.Mobile.Pages.Sales;

public enum PricingDialogAction { Save, Delete, Cancel }
