<%@ Page Title="Careers" Language="C#" MasterPageFile="~/Home.Master" AutoEventWireup="true" Inherits="Enterprise.careers" %>
<asp:Content ContentPlaceHolderID="head" runat="server"></asp:Content>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Careers</h1>
</asp:Content>
