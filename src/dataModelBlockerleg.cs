namespace dataModel.Blockerleg
{
}
