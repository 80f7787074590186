namespace CadRoadReferenceCenterline.BatchPlot
{
}
