/*
 * An immutable id and name pair for an option chosen in the cart.
 */
namespace DorbeVel.Client.Models;

public record ShopSelectedOption(int Id, string Name);
