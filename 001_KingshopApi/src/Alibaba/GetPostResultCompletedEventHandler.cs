namespace Kingshop.Api.Alibaba {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.6.79.0")]
    public delegate void GetPostResultCompletedEventHandler(object sender, GetPostResultCompletedEventArgs e);
}
