namespace PassiveTree
{
}
