namespace RenriDex.LondrinaV10
{
    using FrameWork;
}
